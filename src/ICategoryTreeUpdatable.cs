/// <summary>
/// A button of a category tree whose asset counts follow the chosen asset type.
/// </summary>
public interface ICategoryTreeUpdatable
{
    /// <summary>
    /// Shows the counts for one type; an empty type counts every type.
    /// </summary>
    void UpdateCounts(string type);
}
