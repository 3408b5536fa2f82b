/*
 * Checks the in-game debug menu, start-up feedback and error prefab destroyer on the booted
 * example. Tests switch the menu canvas by static calls and by keys, show and hide its close
 * button, and apply a text box through ForceToggleItem. They follow the feedback colors through
 * start-up and time how long an ErrorPrefabDestroyer takes to remove an object after the Entry
 * camera sees it.
 */
using Magic.Packages.MelraDex;
using Magic.Packages.MelraDex.Runtime.Loading;
using MelraDexExample;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace MelraDex.Tests
{
    /// <summary>The in-game debug menu, the start-up feedback and the error prefab destroyer on the booted example.</summary>
    public class DebugMenuTest : LoadingTest
    {
        /// <summary>
        /// Takes the first DebugMenuLoader found, which is the menu built in the Tool scene.
        /// </summary>
        static DebugMenuLoader Menu() => Object.FindObjectsOfType<DebugMenuLoader>()[0];

        [Fact]
        public void ShowHideToggleAndMenuKeysSwitchTheCanvas()
        {
            Boot(autoCreateDefaultPools: true);
            var canvas = Menu().canvas;

            DebugMenuLoader.Hide();
            Assert.False(canvas.enabled);
            DebugMenuLoader.Show();
            Assert.True(canvas.enabled);
            DebugMenuLoader.ToggleVisibility();
            Assert.False(canvas.enabled);

            // Escape alone keeps the hidden canvas hidden. Shift with Escape shows it after two
            // frames, and joystick buttons 4 and 6 together hide it again.
            EngineHost.SetKey(KeyCode.Escape, true);
            EngineHost.Step();
            Assert.False(canvas.enabled);
            EngineHost.SetKey(KeyCode.Escape, false);
            EngineHost.SetKey(KeyCode.LeftShift, true);
            EngineHost.SetKey(KeyCode.Escape, true);
            EngineHost.Step();
            EngineHost.Step();
            Assert.True(canvas.enabled);
            EngineHost.SetKey(KeyCode.JoystickButton4, true);
            EngineHost.SetKey(KeyCode.JoystickButton6, true);
            EngineHost.Step();
            Assert.False(canvas.enabled);
        }

        [Fact]
        public void ActivateAndDeactivateShowAndHideTheCloseButton()
        {
            Boot(autoCreateDefaultPools: true);
            // The true argument includes inactive objects, which is needed because the button
            // starts inactive.
            var close = Menu().GetComponentInChildren<Button>(true).gameObject;
            Assert.False(close.activeSelf);

            DebugMenuLoader.Activate();
            Assert.True(close.activeSelf);
            DebugMenuLoader.Deactivate();
            Assert.False(close.activeSelf);
        }

        [Fact]
        public void ForceToggleItemAppliesTheTextBoxCommand()
        {
            Boot(autoCreateDefaultPools: true);

            // Finds the text box whose command is loadScenegroup and applies it with its text,
            // Level2.
            DebugMenuLoader.ForceToggleItem("loadScenegroup");
            Assert.True(GameHost.StepUntilIdle());

            Assert.True(SceneManager.GetSceneByName("Level2").isLoaded);
        }

        [Fact]
        public void LoadDoneFeedbackTurnsGreenOnceStartUpIsDone()
        {
            // The test starts without Boot so it can look at the feedback before start-up is over.
            // IsReady is reset so that a flag left by an earlier test does not count.
            LoadSchedulerNotifier.IsReady = false;
            LoadingSettings.AutoCreateDefaultPools = true;
            GameHost.Start();
            Step(() => Object.FindObjectsOfType<LoadDoneFeedback>().Length > 0);
            var feedback = Object.FindObjectsOfType<LoadDoneFeedback>()[0];
            // A second feedback lives for one frame and is destroyed before start-up finishes.
            var gone = new GameObject("GoneFeedback").AddComponent<LoadDoneFeedback>();
            gone.feedback = gone.gameObject.AddComponent<Image>();
            EngineHost.Step();
            Object.Destroy(gone.gameObject);

            Assert.False(LoadSchedulerNotifier.StartupDone);
            Assert.Equal(Color.red, feedback.feedback.color);
            Step(() => LoadSchedulerNotifier.StartupDone);
            // One more frame after StartupDone comes before the colors are checked.
            EngineHost.Step();

            Assert.Equal(Color.green, feedback.feedback.color);
            Assert.Equal(Color.red, gone.feedback.color); // destroyed before start-up: left alone
            Assert.Equal(LoadScheduler.singleton.DebugStatus(), feedback.status.text);
            // Waits for loading to settle so the next test does not inherit work in progress.
            Assert.True(GameHost.StepUntilIdle());
        }

        [Fact]
        public void ErrorPrefabDestroyerDestroysWhatTheCameraSawAfterItsDelay()
        {
            Boot(autoCreateDefaultPools: true);
            // NearError sits in front of the Entry camera; FarError is 100 units to the side.
            var near = new GameObject("NearError");
            near.transform.position = new Vector3(3, 2, 0);
            near.AddComponent<ErrorPrefabDestroyer>().destroyDelay = 0.5f;
            var far = new GameObject("FarError");
            far.transform.position = new Vector3(100, 0, 0);
            far.AddComponent<ErrorPrefabDestroyer>().destroyDelay = 0.5f;
            EngineHost.Step();
            // Times are measured from the frame after both objects were created.
            float seen = Time.time;

            Step(() => !near);
            Assert.InRange(Time.time - seen, 0.45f, 0.55f);
            // FarError is still there after three seconds because the camera has not seen it.
            Step(() => Time.time > seen + 3);
            Assert.True(far);

            // Moved into view at just over 3 s, so the 0.5 s delay puts its removal near 3.5 s,
            // and the upper bound of 4.6 s leaves slack.
            far.transform.position = Vector3.zero;
            Step(() => !far);
            Assert.InRange(Time.time - seen, 3.5f, 4.6f);
        }
    }
}
