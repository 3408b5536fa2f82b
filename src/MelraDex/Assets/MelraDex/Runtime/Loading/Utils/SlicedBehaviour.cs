using UnityEngine;

public abstract class SlicedBehaviour : MonoBehaviour, ISliceable, ISliceableSecondPass
{
    /// <summary>
    /// Subclasses overriding Awake must call base, or neither pass runs. Each pass is called once,
    /// not every frame.
    /// </summary>
    protected virtual void Awake()
    {
        MagicSlicer.AddToFirstPass(this);
        MagicSlicer.AddToSecondPass(this);
    }

    /// <summary>
    /// This update will be called first.
    /// </summary>
    public virtual void OnSliceFirstPass()
    {
    }

    /// <summary>
    /// This update will be called after all first update have been issued.
    /// </summary>
    public virtual void OnSliceSecondPass()
    {
    }
}
