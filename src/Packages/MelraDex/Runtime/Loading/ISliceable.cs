/// <summary>
/// Declares one parameterless callback, OnSliceFirstPass, for first-pass slicing.
/// </summary>
public interface ISliceable
{
    void OnSliceFirstPass();
}
