/*
 * Routes URL opening and leveled log messages to Unity's Application and Debug APIs.
 * ConsoleLogger.Log first caps the message length, then picks a rich-text color and Debug method
 * from the numeric level, adding a grey file:line suffix when a location is given. Both classes
 * are stateless static wrappers.
 */
#pragma warning disable 1591 // avoid warnings on missing documentation for obvious system method overrides

namespace GarveBex.Support
{
    public class BrowserLauncher
    {
        public static void OpenUrl(string url)
        {
            UnityEngine.Application.OpenURL(url);
        }
    }

    public class ConsoleLogger
    {
        public static void Log(int level, string message, string file, int line)
        {
            // A message longer than 8192 characters is cut to 8188 characters plus " ..." (8192 in
            // total) and logged again. The shortened copy passes this check, so the recursion goes
            // only one level deep.
            if (message != null && message.Length > 8192)
            {
                message = message.Substring(0, 8192 - 4) + " ...";
                Log(level, message, file, line);
                return;
            }
            // Levels 5, 4 and 3 all use Debug.Log, in magenta, cyan and lime. Level 2 uses
            // LogWarning and level 1 uses LogError, so only those two show as a warning or an
            // error in the console.
            if (level == 5)
            {
                // A null file or a line of -1 counts as no location, so the grey file:line suffix
                // is left off.
                if (file == null || line == -1)
                {
                    UnityEngine.Debug.Log($"<color=magenta>{message}</color>");
                }
                else
                {
                    UnityEngine.Debug.Log($"<color=magenta>{message}</color> <color=grey>{file}:{line}</color>");
                }
                return;
            }
            if (level == 4)
            {
                if (file == null || line == -1)
                {
                    UnityEngine.Debug.Log($"<color=cyan>{message}</color>");
                }
                else
                {
                    UnityEngine.Debug.Log($"<color=cyan>{message}</color> <color=grey>{file}:{line}</color>");
                }
                return;
            }
            if (level == 3)
            {
                if (file == null || line == -1)
                {
                    UnityEngine.Debug.Log($"<color=lime>{message}</color>");
                }
                else
                {
                    UnityEngine.Debug.Log($"<color=lime>{message}</color> <color=grey>{file}:{line}</color>");
                }
                return;
            }
            if (level == 2)
            {
                if (file == null || line == -1)
                {
                    UnityEngine.Debug.LogWarning($"<color=yellow>{message}</color>");
                }
                else
                {
                    UnityEngine.Debug.LogWarning($"<color=yellow>{message}</color> <color=grey>{file}:{line}</color>");
                }
                return;
            }
            if (level == 1)
            {
                if (file == null || line == -1)
                {
                    UnityEngine.Debug.LogError($"<color=red>{message}</color>");
                }
                else
                {
                    UnityEngine.Debug.LogError($"<color=red>{message}</color> <color=grey>{file}:{line}</color>");
                }
                return;
            }
            // Any other level, including 0 and negative values, is logged with Debug.Log and no
            // message color.
            if (file == null || line == -1)
            {
                UnityEngine.Debug.Log(message);
            }
            else
            {
                UnityEngine.Debug.Log($"{message} <color=grey>{file}:{line}</color>");
            }
        }
    }

#pragma warning restore 1591
}
