using System.Collections.Generic;
using System.Linq;

namespace Shared.Base.Types;

/// <summary>
/// A claim value list that equals another with the same items in the same order.
/// </summary>
public class ComparableList : List<object>
{
    public override bool Equals(object obj)
    {
        return obj is ComparableList other && this.SequenceEqual(other);
    }

    public override int GetHashCode() => Count;
}
