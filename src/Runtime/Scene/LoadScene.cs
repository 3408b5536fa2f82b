/*
 * Public parameterless entry that runs the base class's guarded load of sceneToLoad, additively
 * and with no offset.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Magic.SceneManagement;
using UnityEngine.Serialization;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public class LoadScene : SceneLoaderBase
    {
        public void Load()
        {
            LoadLevel();
        }
    }
}
