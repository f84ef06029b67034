/*
 * Stand-in for the maker's Photonscore.Base.Utils helpers. ConfigFileSearch finds the first of
 * several file names in the current folder; ObservableCollectionTools sorts a collection in place
 * by moving items, so a list bound to it keeps its selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Photonscore.Base.Utils;

public static class ConfigFileSearch
{
    /// <summary>
    /// Returns the first name that exists as a file in the current folder, else null.
    /// </summary>
    public static string? Find(IEnumerable<string> names) => names.FirstOrDefault(File.Exists);
}

public static class ObservableCollectionTools
{
    /// <summary>
    /// Stable insertion sort: only items out of order are moved, so a sorted list raises no event.
    /// </summary>
    public static void Sort<T>(ObservableCollection<T> collection, Comparison<T> comparison)
    {
        for (var i = 1; i < collection.Count; i++)
        {
            var target = i;
            while (target > 0 && comparison(collection[target - 1], collection[i]) > 0) target--;
            if (target != i) collection.Move(i, target);
        }
    }
}
