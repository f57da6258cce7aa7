namespace GalteVan.Chart.Interfaces;

/// <summary>
/// A named series of values indexed by bar; GetValueAt reads by chart index.
/// </summary>
public interface ISeries<T>
{
    string Name { get; set; }

    int Count { get; }

    T this[int key] { get; set; }

    T GetValueAt(int index);

    T[] GetRange(int startIndex, int count);

    bool IsValidPoint(int index);

    void SetValid(int index);

    void Clear();

    void Reset();
}
