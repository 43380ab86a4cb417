using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Quavolio.Client
{
    public static class Screenshots
    {
        /// <summary>
        /// A coroutine, so it must be started with StartCoroutine. The camera draws into a
        /// temporary texture for one frame, 1600x900 by default.
        /// </summary>
        public static IEnumerator Capture(Camera cam, string path, int width = 1600, int height = 900)
        {
            var rt = RenderTexture.GetTemporary(width, height, 24);
            rt.antiAliasing = 4;
            var previous = cam.targetTexture;
            cam.targetTexture = rt;
            yield return new WaitForEndOfFrame();
            // The camera's own target is restored after that single frame.
            cam.targetTexture = previous;

            // Asynchronous GPU readback instead of ReadPixels: same render, no stall.
            var req = AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32);
            while (!req.done) yield return null;
            // Released only once the readback is done, since the request reads from this texture.
            RenderTexture.ReleaseTemporary(rt);
            if (req.hasError) { Debug.LogError("Screenshot readback failed for " + path); yield break; }

            // PNG encoding is slow, so it runs on a worker thread. Work from a plain copy:
            // readback's native buffer does not survive to the next frame.
            var pixels = req.GetData<byte>().ToArray();
            var task = Task.Run(() =>
            {
                // Every fourth byte of RGBA32 is alpha. Forcing it to 255 keeps the PNG from
                // having transparent areas.
                for (int j = 3; j < pixels.Length; j += 4) pixels[j] = 255;
                var png = ImageConversion.EncodeArrayToPNG(pixels, GraphicsFormat.R8G8B8A8_SRGB, (uint)width, (uint)height);
                // A plain file name has no folder to make.
                var dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllBytes(path, png);
            });
            while (!task.IsCompleted) yield return null;
            // Exceptions inside the task surface only here, through IsFaulted.
            if (task.IsFaulted) Debug.LogError($"Screenshot save failed for {path}: {task.Exception}");
            else Debug.Log("Screenshot saved to " + path);
        }
    }
}
