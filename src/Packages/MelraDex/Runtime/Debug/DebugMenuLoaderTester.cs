/*
 * MonoBehaviour with private methods that show or hide the DebugMenuLoader, or force-toggle one of
 * its items by command string, through its static calls.
 */
using UnityEngine;

namespace Magic.Packages.Melradex.Runtime.Debug
{
    public class DebugMenuLoaderTester : MonoBehaviour
    {
        void ShowMenu()
        {
            DebugMenuLoader.Activate();
        }
        void HideMenu()
        {
            DebugMenuLoader.Deactivate();
        }
        void ForceToggle(string command)
        {
            DebugMenuLoader.ForceToggleItem(command);
        }
    }
}
