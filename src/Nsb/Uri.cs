/*
 * Joins two URL parts with exactly one slash between them: "a/" and "/b" give "a/b".
 */
namespace Nsb
{
    public static class UriJoin
    {
        extension(System.Uri)
        {
            public static string Join(string a, string b)
            {
                return a.TrimEnd('/') + "/" + b.TrimStart('/');
            }
        }
    }
}
