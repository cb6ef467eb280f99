/*
 * Writes a message to the Unity console, choosing colour and log method from a numeric level and
 * appending the source file and line in grey when both are known. Levels 5, 4 and 3 go through
 * Debug.Log in magenta, cyan and lime; level 2 goes through Debug.LogWarning in yellow, level 1
 * through Debug.LogError in red, and any other level is logged uncoloured. Overlong messages are
 * shortened first and then logged by calling the same method again.
 */
using UnityEngine;

namespace GarveBex.Support {
    public class ConsoleLogger2 {
        public static void LogMessage(int level, string message, string file, int line) {
            // A message over 8192 characters is cut to 8188 and given a four-character " ..."
            // suffix, making exactly 8192, so the recursive call passes this check; e.g. a
            // 10000-character message is logged once at 8192.
            if (message != null && message.Length > 8192) {
                message = message.Substring(0, 8188) + " ...";
                LogMessage(level, message, file, line);
                return;
            }
            
            if (level == 5) {
                // The location is left out if the file is null or the line is -1; any other line
                // value, including 0, is printed.
                if (file == null || line == -1) {
                    Debug.Log("<color=magenta>" + message + "</color>");
                } else {
                    Debug.Log("<color=magenta>" + message + "</color> <color=grey>" + file + ":" +
                              line + "</color>");
                }
            } else {
                if (level == 4) {
                    if (file == null || line == -1) {
                        Debug.Log("<color=cyan>" + message + "</color>");
                    } else {
                        Debug.Log("<color=cyan>" + message + "</color> <color=grey>" + file + ":" +
                                  line + "</color>");
                    }
                    
                    return;
                }
                
                if (level == 3) {
                    if (file == null || line == -1) {
                        Debug.Log("<color=lime>" + message + "</color>");
                    } else {
                        Debug.Log("<color=lime>" + message + "</color> <color=grey>" + file + ":" +
                                  line + "</color>");
                    }
                    
                    return;
                }
                
                if (level == 2) {
                    if (file == null || line == -1) {
                        Debug.LogWarning("<color=yellow>" + message + "</color>");
                    } else {
                        Debug.LogWarning("<color=yellow>" + message + "</color> <color=grey>" + file +
                                         ":" + line + "</color>");
                    }
                    
                    return;
                }
                
                if (level == 1) {
                    if (file == null || line == -1) {
                        Debug.LogError("<color=red>" + message + "</color>");
                    } else {
                        Debug.LogError("<color=red>" + message + "</color> <color=grey>" + file + ":" +
                                       line + "</color>");
                    }
                    
                    return;
                }
                
                // Levels outside 1 to 5, such as 0 or 6, reach here and are logged without colour
                // tags.
                if (file == null || line == -1) {
                    Debug.Log(message);
                } else {
                    Debug.Log(message + " <color=grey>" + file + ":" + line + "</color>");
                }

                return;
            }
        }
    }
}
