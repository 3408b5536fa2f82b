/*
 * Marks any kind of code element with a free-text note that it keeps in a private field.
 */
using System;

namespace Magic.SceneManagement
{
    [AttributeUsage(AttributeTargets.All)]
    public class SceneManagementAttribute : Attribute
    {
        string Note;
        public SceneManagementAttribute(string note)
        {
            Note = note;
        }
    }
}
