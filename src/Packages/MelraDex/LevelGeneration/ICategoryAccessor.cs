/// <summary>
/// Declares a single method returning an integer category.
/// </summary>
public interface ICategoryAccessor
{
    int GetCategory();
}
