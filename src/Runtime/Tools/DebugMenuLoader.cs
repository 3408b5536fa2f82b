/*
 * Drives an in-game debug menu through one registered instance that the static methods reach, and
 * each of them returns early when no instance exists. Awake sets the render pipeline
 * DebugManager's runtime UI from removeURPDebugUI, keeps the first instance and destroys any later
 * one. Start finds the close button and collects the ICommandHolder components that
 * ForceToggleItem searches, then hides the close button when hideDebugMenuInFinal is set. Update
 * toggles the canvas from a keyboard or gamepad shortcut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Magic.Packages.MagicDebug.Runtime.DebugMenuInGame;
using Magic.Packages.MelraDex.Runtime.Loading;
using Magic.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.UI;

#region Debug

public class DebugMenuLoader : MonoBehaviour
{
    public bool hideDebugMenuInFinal = true;
    public bool removeURPDebugUI = true;
    private List<LevelDescriptor> availableSceneGroups;
    private List<LevelDescriptor> debugScenegroups;
    private List<GameObject> testScenesButtons = new List<GameObject>();
    private List<GameObject> allScenesButtons = new List<GameObject>();

    public GameObject canvasRoot;
    public GameObject buttonPrefab;
    public GameObject debugMenuPrefab;
    public string xmlAssetPath;

    public Canvas canvas;

    private bool testScenesOpen;
    private GameObject menuRoot;
    private readonly Array keyCodes = Enum.GetValues(typeof(KeyCode));
    private Button closeButton;

    #region Singleton

    private static DebugMenuLoader instance;

    private void Awake()
    {
        // This runs before the duplicate check, so an instance that is about to be destroyed still
        // sets this flag.
        DebugManager.instance.enableRuntimeUI = !removeURPDebugUI;
        if (instance == null)
        {
            instance = this;
        }
        else if (instance != this)
        {
            DestroyImmediate(gameObject);
        }
    }

    #endregion

    private void Start()
    {
        closeButton = transform.GetComponentInChildren<Button>();
        // Passing true includes inactive children, so holders on hidden panels still receive
        // commands from ForceToggleItem.
        commandHolders = new List<ICommandHolder>(GetComponentsInChildren<ICommandHolder>(true));
        if (hideDebugMenuInFinal)
        {
            // This hides only the close button and the menu root; the canvas itself stays enabled
            // until Hide or ToggleVisibility changes it.
            Deactivate();
        }
    }

    private void Update()
    {
        // GetKey checks that Left Shift is held and GetKeyDown fires only on the frame Escape goes
        // down, so holding both keys toggles once.
        if (Input.GetKey(KeyCode.LeftShift) && Input.GetKeyDown(KeyCode.Escape))
        {
            ToggleVisibility();
        }

        if (Input.GetKey(KeyCode.JoystickButton4) && Input.GetKeyDown(KeyCode.JoystickButton6))
        {
            ToggleVisibility();
        }
    }

    private void ToggleMenu()
    {
        if (menuRoot.activeSelf)
        {
            menuRoot.SetActive(false);
            // The label reads "+" while the menu is collapsed and "-" while it is open.
            closeButton.GetComponentInChildren<Text>().text = "+";
        }
        else
        {
            OpenMenu();
        }
    }

    private void OpenMenu(string[] args = null)
    {
        menuRoot.SetActive(true);
        closeButton.GetComponentInChildren<Text>().text = "-";
    }

    /// <summary>
    /// Shows the canvas
    /// </summary>
    public static void Show()
    {
        if (instance == null)
        {
            return;
        }

        instance.canvas.enabled = true;
    }

    /// <summary>
    /// Hides the canvas
    /// </summary>
    public static void Hide()
    {
        if (instance == null)
        {
            return;
        }

        instance.canvas.enabled = false;
    }

    public static void ToggleVisibility()
    {
        if (instance == null)
        {
            return;
        }

        // This flips only the canvas enabled flag; Activate and Deactivate set the menu root and
        // close button states separately.
        instance.canvas.enabled = !instance.canvas.enabled;
    }

    public static void Deactivate()
    {
        // Unity's bool conversion also treats an instance whose object was destroyed as absent.
        if (!instance)
        {
            return;
        }

        if (instance.menuRoot)
        {
            instance.menuRoot.SetActive(false);
        }

        instance.closeButton.gameObject.SetActive(false);
    }

    public static void Activate()
    {
        if (!instance)
        {
            return;
        }

        instance.closeButton.gameObject.SetActive(true);
    }

    private List<ICommandHolder> commandHolders;

    public static void ForceToggleItem(string command)
    {
        if (!instance)
        {
            return;
        }

        if (instance.commandHolders == null)
        {
            return;
        }

        // The loop stops at the first holder that lists the command, so when several holders share
        // it only the earliest found by GetComponentsInChildren applies it; with no match nothing
        // happens.
        foreach (var commandHolder in instance.commandHolders)
        {
            if (!commandHolder.Commands.Contains(command))
            {
                continue;
            }

            commandHolder.ApplyCommand(command);
            return;
        }
    }
}

#endregion
