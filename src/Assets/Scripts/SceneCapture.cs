/*
 * Renders a single camera into a temporary render texture, reads it back into a CPU texture and
 * writes it as a PNG. The camera's target and the active render texture are saved first and
 * restored in finally. The temporary texture and image are freed even when rendering or writing
 * throws.
 */
using System.IO;
using UnityEngine;

namespace Pritanor {

/// <summary>Renders one camera, without the interface, into a PNG of the given size.</summary>
public static class SceneCapture
{
    public static void Save(Camera camera, string path, int width, int height) {
        var target = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32);
        RenderTexture priorTarget = camera.targetTexture, priorActive = RenderTexture.active;
        Texture2D image = null;
        try {
            camera.targetTexture = target;
            camera.Render();
            RenderTexture.active = target;
            image = new Texture2D(width, height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            image.Apply();
            File.WriteAllBytes(path, image.EncodeToPNG());
        } finally {
            camera.targetTexture = priorTarget;
            RenderTexture.active = priorActive;
            RenderTexture.ReleaseTemporary(target);
            if (image != null) Object.Destroy(image);
        }
    }
}

}
