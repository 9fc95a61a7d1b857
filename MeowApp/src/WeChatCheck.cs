/*
 * What the last look at WeChat found: whether it runs and its version, whether an account is
 * signed in (so it can be automated) and whether its chat window can be read.
 */
namespace Meow.App;

public sealed record WeChatCheck(bool Running, string Version, bool Automated, bool Ready)
{
    public bool LoggedIn => Automated;
    public bool WindowFound => Ready;
}
