/*
 * Reads and writes whole files, retrying each call up to 12 times with a 50 ms pause after every
 * IOException.
 */
using System.IO;

namespace RacePaintShop.Core;

/// <summary>
/// Datei-Zugriffe mit Wiederholung, falls eine Datei gerade von OneDrive/Virenscanner gehalten wird.
/// </summary>
public static class SafeFile {
    private const int Attempts = 12;
    private const int DelayMs = 50;

    public static byte[] ReadAllBytes(string path) =>
        Retry(() => File.ReadAllBytes(path));

    public static void WriteAllBytes(string path, byte[] bytes) =>
        Retry(() => { File.WriteAllBytes(path, bytes); return true; });

    private static T Retry<T>(Func<T> op) {
        for (int i = 1; ; i++) {
            try {
                return op();
            }
            catch (IOException) when (i < Attempts) {
                Thread.Sleep(DelayMs);
            }
        }
    }
}
