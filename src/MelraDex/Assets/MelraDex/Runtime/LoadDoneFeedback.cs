/*
 * Shows load state on screen: the image turns red at start and green when the scheduler raises its
 * startup-done event, and the text, if set, shows the scheduler's debug status every frame.
 */
using Magic.Packages.MelraDex.Runtime.Loading;
using UnityEngine;
using UnityEngine.UI;

public class LoadDoneFeedback : MonoBehaviour
{
    public Image feedback;
    public Text status;

    void Start()
    {
        LoadSchedulerNotifier.OnStartUpDone += StartupFeedback;
        feedback.color = Color.red;
    }

    private void Update()
    {
        if (status != null)
            status.text = SingletonNoEdit<LoadScheduler>.singleton.DebugStatus();
    }

    private void OnDestroy()
    {
        LoadSchedulerNotifier.OnStartUpDone -= StartupFeedback;
    }

    void StartupFeedback()
    {
        feedback.color = Color.green;
    }
}
