/*
 * Implements a clone stamp over a WriteableBitmap, blending a soft circular patch copied from
 * SourcePoint into the image at a target point, with whole-image undo and redo. ApplyStamp clips
 * the source and target squares against the image together, gets a radial alpha mask from
 * CreateCircularMask (cached per size and hardness), and blends only the B, G and R bytes.
 * PushUndo, Undo and Redo each lock the bitmap and swap full back-buffer snapshots between two
 * stacks through SnapshotPixels and RestorePixels. Those two helpers expect the caller to already
 * hold the bitmap lock.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PhotoAtelier
{
    public class CloneStampTool
    {
        public WriteableBitmap? WorkingImage { get; set; }
        /// <summary>
        /// Brush diameter in pixels; ApplyStamp truncates it to an int.
        /// </summary>
        public double BrushSize { get; set; } = 50;
        /// <summary>
        /// Percentage of the brush radius that stays fully opaque: 100 gives a hard edge, 0 fades
        /// linearly from the centre to the rim.
        /// </summary>
        public double Hardness { get; set; } = 50;
        public Point? SourcePoint { get; set; }
        
        /// <summary>
        /// Only the undo stack is trimmed to 50 entries, in PushUndo; the 50 here is just the
        /// initial capacity.
        /// </summary>
        private readonly Stack<byte[]> undoStack = new(50);
        private readonly Stack<byte[]> redoStack = new(50);
        
        // Предварительно вычисленная маска для оптимизации
        private byte[]? cachedMask;
        /// <summary>
        /// Key of cachedMask; CreateCircularMask rebuilds the mask only when size or hardness moves
        /// by 0.01 or more.
        /// </summary>
        private double lastMaskSize;
        private double lastMaskHardness;

        public bool CanUndo => undoStack.Count > 0;
        public bool CanRedo => redoStack.Count > 0;

        /// <summary>
        /// Copies the whole back buffer, row padding included (stride × height bytes), so
        /// RestorePixels can write it back byte for byte; the caller must hold Lock.
        /// </summary>
        private unsafe byte[] SnapshotPixels()
        {
            if (WorkingImage == null) throw new InvalidOperationException();

            int height = WorkingImage.PixelHeight;
            int stride = WorkingImage.BackBufferStride;
            var snapshot = new byte[stride * height];

            fixed (byte* dst = snapshot)
            {
                Buffer.MemoryCopy(
                    (void*)WorkingImage.BackBuffer,
                    dst,
                    snapshot.Length,
                    stride * height);
            }

            return snapshot;
        }

        private unsafe void RestorePixels(byte[] pixels)
        {
            if (WorkingImage == null) throw new InvalidOperationException();

            int height = WorkingImage.PixelHeight;
            int stride = WorkingImage.BackBufferStride;
            // A snapshot shorter than the current buffer overwrites only that many leading bytes,
            // and a longer one is cut to the buffer size.
            int count = Math.Min(pixels.Length, stride * height);

            fixed (byte* src = pixels)
            {
                Buffer.MemoryCopy(
                    src,
                    (void*)WorkingImage.BackBuffer,
                    stride * height,
                    count);
            }
        }

        public void PushUndo()
        {
            if (WorkingImage == null) return;

            WorkingImage.Lock();
            try
            {
                var pixels = SnapshotPixels();

                // At 50 entries the oldest snapshot is dropped: ToArray lists top first, so
                // pushing items[Length-2] down to items[0] rebuilds the stack without its bottom
                // entry and in the same order.
                if (undoStack.Count >= 50)
                {
                    var items = undoStack.ToArray();
                    undoStack.Clear();
                    for (int i = items.Length - 2; i >= 0; i--)
                    {
                        undoStack.Push(items[i]);
                    }
                }

                undoStack.Push(pixels);
                // A new edit invalidates the redo history.
                redoStack.Clear();

            }
            finally
            {
                WorkingImage.Unlock();
            }
        }

        public void Undo()
        {
            if (!CanUndo || WorkingImage == null) return;

            WorkingImage.Lock();
            try
            {
                // Сохраняем текущее состояние для redo
                var currentPixels = SnapshotPixels();
                // The current pixels go onto the redo stack before restoring, so Redo can swap
                // them back.
                redoStack.Push(currentPixels);

                // Восстанавливаем из undo
                var pixels = undoStack.Pop();
                RestorePixels(pixels);

                // The whole image is marked dirty because the restore may have touched any pixel.
                WorkingImage.AddDirtyRect(new Int32Rect(0, 0, WorkingImage.PixelWidth, WorkingImage.PixelHeight));
            }
            finally
            {
                WorkingImage.Unlock();
            }
        }

        public void Redo()
        {
            if (!CanRedo || WorkingImage == null) return;

            WorkingImage.Lock();
            try
            {
                // Сохраняем текущее состояние для undo
                var currentPixels = SnapshotPixels();
                // Mirror of Undo: the current state moves to the undo stack before the redo
                // snapshot is restored.
                undoStack.Push(currentPixels);

                // Восстанавливаем из redo
                var pixels = redoStack.Pop();
                RestorePixels(pixels);

                WorkingImage.AddDirtyRect(new Int32Rect(0, 0, WorkingImage.PixelWidth, WorkingImage.PixelHeight));
            }
            finally
            {
                WorkingImage.Unlock();
            }
        }

        /// <summary>
        /// Builds a size × size alpha map, 255 inside the hard core, falling linearly to 0 at the
        /// radius, and 0 outside the circle. Example: size 50, hardness 50 gives radius 25 and
        /// inner radius 12.5; a pixel 18.75 from the centre gets t = 0.5 and alpha 127.
        /// </summary>
        public byte[] CreateCircularMask(int size, double hardness)
        {
            // Кэширование для оптимизации
            if (cachedMask != null && 
                Math.Abs(lastMaskSize - size) < 0.01 &&
                Math.Abs(lastMaskHardness - hardness) < 0.01)
            {
                // Returns the cached array itself, so callers share it and must not modify it.
                return cachedMask;
            }

            var mask = new byte[size * size];
            int radius = size / 2;
            double innerRadius = radius * (hardness / 100.0);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    double dx = x - radius;
                    double dy = y - radius;
                    double distance = Math.Sqrt(dx * dx + dy * dy);

                    if (distance <= radius)
                    {
                        double alpha;
                        if (distance <= innerRadius)
                        {
                            alpha = 1.0;
                        }
                        else
                        {
                            // With hardness 100 the inner radius equals the radius, every
                            // in-circle pixel takes the branch above, and this division is never
                            // reached with a zero denominator.
                            double t = (distance - innerRadius) / (radius - innerRadius);
                            alpha = 1.0 - t;
                        }

                        mask[y * size + x] = (byte)(alpha * 255);
                    }
                }
            }

            // Кэшируем результат
            cachedMask = mask;
            lastMaskSize = size;
            lastMaskHardness = hardness;

            return mask;
        }

        /// <summary>
        /// Blends a brush-sized square centred on SourcePoint onto the square centred on target,
        /// weighted by the mask; the call does nothing without a source point or image.
        /// </summary>
        public unsafe void ApplyStamp(Point target)
        {
            if (!SourcePoint.HasValue || WorkingImage == null) return;

            // Оптимизированная версия с предварительным вычислением и кэшированием
            var source = SourcePoint.Value;
            
            // Precompute values once
            int half = (int)(BrushSize / 2);
            int size = (int)BrushSize;

            int sx = (int)(source.X - half);
            int sy = (int)(source.Y - half);

            int tx = (int)(target.X - half);
            int ty = (int)(target.Y - half);

            int imgW = WorkingImage.PixelWidth;
            int imgH = WorkingImage.PixelHeight;

            // Clip
            int offX = Math.Max(0, Math.Max(-sx, -tx)); sx += offX; tx += offX;
            // Both origins move by the same offset, so source and target stay aligned. Example:
            // brush 50, source X 10, target X 100 gives sx −15 and tx 75; offX becomes 15, sx 0,
            // tx 90.
            int offY = Math.Max(0, Math.Max(-sy, -ty)); sy += offY; ty += offY;

            int maxCopyW = size - offX;
            int maxCopyH = size - offY;

            // The right and bottom edges are clipped for source and target together, so the copy
            // width and height fit both squares.
            maxCopyW = Math.Min(maxCopyW, imgW - sx);
            maxCopyW = Math.Min(maxCopyW, imgW - tx);
            maxCopyH = Math.Min(maxCopyH, imgH - sy);
            maxCopyH = Math.Min(maxCopyH, imgH - ty);

            if (maxCopyW <= 0 || maxCopyH <= 0)
                return;

            // Fetched before Lock, so a cache hit costs nothing inside the locked section.
            var mask = CreateCircularMask(size, Hardness);

            WorkingImage.Lock();
            try
            {
                byte* buf = (byte*)WorkingImage.BackBuffer;
                int stride = WorkingImage.BackBufferStride;
                // Source rows are copied out before any writes, so when source and target overlap,
                // the blend reads pixels from before the stamp.
                var sourcePixels = new Span<byte>(buf + sy * stride, maxCopyH * stride).ToArray();

                for (int y = 0; y < maxCopyH; y++)
                    for (int x = 0; x < maxCopyW; x++)
                    {
                        int maskX = x + offX;
                        int maskY = y + offY;

                        // maskX and maskY start at the clip offsets, so the mask stays centred on
                        // the brush even when the square is cut at the left or top.
                        if (maskX < size && maskY < size)
                        {
                            byte maskAlpha = mask[maskY * size + maskX];
                            if (maskAlpha > 0)
                            {
                                int fx = sx + x;
                                int tx2 = tx + x, ty2 = ty + y;

                                // s indexes the copied rows, where row 0 is image row sy; each
                                // pixel is taken as 4 bytes.
                                int s = y * stride + fx * 4;
                                byte* t = buf + ty2 * stride + tx2 * 4;

                                // Example: mask value 127 gives a ≈ 0.498, so target and source
                                // contribute about equally; the alpha byte at t+3 is left
                                // unchanged.
                                double a = maskAlpha / 255.0;
                                double ia = 1.0 - a;

                                // BGRA layout in WriteableBitmap
                                *t = (byte)(*t * ia + sourcePixels[s] * a);             // B
                                *(t + 1) = (byte)(*(t + 1) * ia + sourcePixels[s + 1] * a); // G
                                *(t + 2) = (byte)(*(t + 2) * ia + sourcePixels[s + 2] * a); // R
                            }
                        }
                    }

                // The dirty rectangle covers the clipped target area that was blended.
                int dirtyX = Math.Max(0, tx);
                int dirtyY = Math.Max(0, ty);
                int dirtyW = Math.Min(maxCopyW, imgW - dirtyX);
                int dirtyH = Math.Min(maxCopyH, imgH - dirtyY);
                if (dirtyW > 0 && dirtyH > 0)
                    WorkingImage.AddDirtyRect(new Int32Rect(dirtyX, dirtyY, dirtyW, dirtyH));
            }
            finally
            {
                WorkingImage.Unlock();
            }
        }
    }
}
