// Stand-in for the sign-in service: one fixed signed-in user.
namespace GALLANIX.WebServer;

public static class WebSessionInfo
{
    static readonly Guid SessionId = Guid.NewGuid();

    public static int LocaleId => 0;

    public static void GetLoggedInUserInfo(out Guid sessionId, out int userId, out string userName)
    {
        sessionId = SessionId;
        userId = 1;
        userName = "admin";
    }
}
