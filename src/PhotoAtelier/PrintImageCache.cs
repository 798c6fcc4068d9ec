/*
 * Keeps the four most recently used processed print images. The key includes the file's length and
 * last write time, so a changed file is loaded again.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace PhotoAtelier;

internal sealed class PrintImageCache
{
    private const int Capacity = 4;
    private readonly object gate = new();
    private readonly List<((string Path, Adjustments Adjustments, long Length, DateTime LastWriteUtc) Key, BitmapSource Image)> entries = new();

    public BitmapSource Load(string path, Adjustments adjustments)
    {
        var file = new FileInfo(path);
        var key = (file.FullName, adjustments, file.Length, file.LastWriteTimeUtc);
        lock (gate)
        {
            // A hit moves its entry to the front, keeping the list ordered from most to least
            // recent.
            int index = entries.FindIndex(entry => entry.Key == key);
            if (index >= 0)
            {
                var found = entries[index];
                entries.RemoveAt(index);
                entries.Insert(0, found);
                return found.Image;
            }
        }

        // Decoding runs outside the lock. Freezing the image lets it be shared across threads.
        BitmapSource image = PhotoEngine.Process(PhotoEngine.LoadJpeg(path), adjustments);
        image.Freeze();
        lock (gate)
        {
            // Another caller may have stored the same key in the meantime, so that entry is
            // removed first. Entries beyond four are then dropped from the end.
            entries.RemoveAll(entry => entry.Key == key);
            entries.Insert(0, (key, image));
            if (entries.Count > Capacity) entries.RemoveRange(Capacity, entries.Count - Capacity);
        }
        return image;
    }
}
