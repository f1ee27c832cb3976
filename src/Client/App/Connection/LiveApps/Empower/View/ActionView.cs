using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// A pending action as the UI sees it: id, type and the action's public values (camelCase). Left
/// out are members marked [IgnoreDataMember]/[JsonIgnore], secrets (SecureBytes, SecureString and
/// strings named *Password, *Pin or *Otp) and values of other types than plain values, errors,
/// client certificates and lists of strings or client certificates.
/// </summary>
public static class ActionView
{
    private static readonly string[] SecretSuffixes = ["Password", "Pin", "Otp"];

    public static Dictionary<string, object> Create(IAction action)
    {
        var view = new Dictionary<string, object>
        {
            ["id"] = action.Id,
            ["type"] = action.Type
        };

        foreach (var property in action.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.Name is nameof(IAction.Id) or nameof(IAction.Type) || property.GetIndexParameters().Length > 0 ||
                property.IsDefined(typeof(IgnoreDataMemberAttribute)) || property.IsDefined(typeof(JsonIgnoreAttribute)) ||
                property.PropertyType == typeof(string) && SecretSuffixes.Any(property.Name.EndsWith))
            {
                continue;
            }

            var value = property.GetValue(action);
            if (IsShown(value))
            {
                view[char.ToLowerInvariant(property.Name[0]) + property.Name[1..]] = value is Enum ? value.ToString() : value;
            }
        }

        return view;
    }

    private static bool IsShown(object value) => value switch
    {
        null => false,
        string or bool or Enum or Guid or DateTime or DateTimeOffset or ErrorMessage => true,
        IEnumerable<string> or SecureCertificate or IEnumerable<SecureCertificate> => true,
        IEnumerable => false,
        _ => value.GetType().IsPrimitive || value is decimal
    };
}
