namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Makes the tokens with which users sign in. The user service holds it; nothing here calls a member of it.
/// </summary>
public class TokenGenerator
{
}
