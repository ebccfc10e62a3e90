// Stand-in for the Facebook JavaScript SDK: once the page has loaded it defines the global FB, whose signed-in user
// comes from the environment variable FB_USER_ID, and calls the page's global fbAsyncInit if one is set.
namespace System.Html
{
    /// <summary>
    /// Only getUserID exists here; the real SDK's FB also has init and login.
    /// </summary>
    public sealed class FB
    {
        public string getUserID() { return Environment.GetEnvironmentVariable("FB_USER_ID") ?? ""; }

        internal static void Load()
        {
            Window.Self["FB"] = new FB();
            Action init = Window.Self["fbAsyncInit"] as Action;
            if (init != null) init();
        }
    }
}
