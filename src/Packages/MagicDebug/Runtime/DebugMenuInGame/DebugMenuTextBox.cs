using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Magic.Packages.MagicDebug.Runtime.DebugMenuInGame
{
    public interface ICommandHolder
    {
        List<string> Commands { get; }
        void ApplyCommand(string command);
    }

    /// <summary>
    /// A text box of the debug menu: runs its command with the typed text through the debug console.
    /// </summary>
    public class DebugMenuTextBox : MonoBehaviour, ICommandHolder
    {
        public string textBoxName;
        public string command;
        public InputField inputField;

        public List<string> Commands => new List<string> { command };

        public void ApplyCommand(string command)
        {
            CUDLR.Console.Run(command + " " + inputField.text);
        }
    }
}
