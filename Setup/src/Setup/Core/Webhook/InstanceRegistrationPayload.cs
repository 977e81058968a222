namespace Setup.Core.Webhook;

/// <summary>Webhook shape registered with the JSON context; nothing reads its members yet.</summary>
public sealed class InstanceRegistrationPayload
{
}
