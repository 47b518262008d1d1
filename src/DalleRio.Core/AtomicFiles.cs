/*
 * Moves source onto destination, replacing an existing destination through File.Replace with no
 * backup, otherwise plainly moving it.
 */
namespace DalleRio.Core;

public static class AtomicFiles
{
    public static void MoveReplacing(string source, string destination)
    {
        if (File.Exists(destination))
        {
            File.Replace(source, destination, null, true);
            return;
        }
        File.Move(source, destination);
    }
}
