/// <summary>
/// Declares one parameterless callback, OnSliceSecondPass, for second-pass slicing.
/// </summary>
public interface ISliceableSecondPass
{
    void OnSliceSecondPass();
}
