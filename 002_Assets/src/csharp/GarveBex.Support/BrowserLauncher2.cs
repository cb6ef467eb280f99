/*
 * Opens a URL through Unity's Application.OpenURL from a static method.
 */
using UnityEngine;

namespace GarveBex.Support {
    public class BrowserLauncher2 {
        public static void OpenUrl(string url) {
            Application.OpenURL(url);
        }
    }
}
