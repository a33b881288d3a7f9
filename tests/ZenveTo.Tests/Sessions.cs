/*
 * Builds a Session carrying the given CustomActionData string, the input each custom action
 * parses.
 */
using Microsoft.Deployment.WindowsInstaller;

namespace ZenveTo.Tests;

static class Sessions
{
    public static Session With(string customActionData)
    {
        var session = new Session();
        session["CustomActionData"] = customActionData;
        return session;
    }
}
