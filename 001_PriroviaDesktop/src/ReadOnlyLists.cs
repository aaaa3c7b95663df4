using System.Collections.ObjectModel;

namespace Prirovia.Desktop;

/// <summary>A read-only list over the given array, which the owner no longer changes.</summary>
public sealed class FixedList<T>(T[] items) : ReadOnlyCollection<T>(items);

/// <summary>A read-only list of exactly one item.</summary>
public sealed class SingleItemList<T>(T item) : ReadOnlyCollection<T>([item]);

/// <summary>A read-only view of a list; later changes to the list show through it.</summary>
public sealed class ReadOnlyListView<T>(IList<T> list) : ReadOnlyCollection<T>(list);
