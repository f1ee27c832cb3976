/*
 * A user action asking for a certificate password together with a PIN; its id is the
 * Base64Url-encoded remedy lookup key, and its SignedData builder takes a string argument. The
 * remedy and the builder are kept out of serialization that honours IgnoreDataMember, while Pin
 * stays settable state.
 */
using System;
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificatePinAction(RemedyProperties remedyProperties, Func<string, SignedData> createSignedDataFunction)
    : UserAction(Base64UrlEncode(remedyProperties.LookupKey), remedyProperties.Message, "")
{
    [IgnoreDataMember]
    public RemedyProperties RemedyProperties { get; } = remedyProperties;

    [IgnoreDataMember]
    public Func<string, SignedData> CreateSignedDataFunction { get; } = createSignedDataFunction;

    public string Pin { get; set; }

    public override string Type => "enterPasswordCertificatePin";
}
