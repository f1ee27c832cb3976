using System.Collections.Generic;

namespace Shared.Base.Types;

public class ComparableList : List<object>
{

}
