using System.Collections.Generic;

namespace Shared.Base.Types;

public class ComparableDictionary
{
    public ComparableDictionary(Dictionary<string, object> values) { }
}
