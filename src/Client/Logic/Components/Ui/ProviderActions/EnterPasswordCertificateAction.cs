/*
 * A user action asking for a certificate's password; its id is the remedy lookup key in Base64Url
 * form and its text is the remedy message, while the remedy and the SignedData builder are kept
 * out of serialization that honours IgnoreDataMember.
 */
using System;
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificateAction(RemedyProperties remedyProperties, Func<SignedData> createSignedDataFunction) : UserAction(Base64UrlEncode(remedyProperties.LookupKey), remedyProperties.Message, "")
{
    [IgnoreDataMember]
    public RemedyProperties RemedyProperties { get; } = remedyProperties;

    [IgnoreDataMember]
    public Func<SignedData> CreateSignedDataFunction { get; } = createSignedDataFunction;

    public override string Type => "enterPasswordCertificate";
}
