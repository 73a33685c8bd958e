// Stand-in for Unity's engine: cameras keep their settings and draw nothing; their screen/world projections are real.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        /// <summary>The part of the target the camera draws to, in 0..1 of its width and height.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        /// <summary>Nothing is drawn: a target texture just takes the clear colour, a plain image of its size.</summary>
        public void Render()
        {
            if (targetTexture != null) targetTexture.color = backgroundColor;
        }

        /// <summary>What a read of the screen shows: the main camera's clear colour.</summary>
        internal static Color ScreenColor() => main != null ? main.backgroundColor : Color.black;

        // The camera draws to its rect of its target: the render texture, or else the screen.
        float TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        float TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
        float PixelX => rect.x * TargetWidth;
        float PixelY => rect.y * TargetHeight;
        float PixelWidth => rect.width * TargetWidth;
        float PixelHeight => rect.height * TargetHeight;

        /// <summary>Half the view's size at distance 1 (perspective) or in world units (orthographic).</summary>
        Vector2 HalfExtent()
        {
            float aspect = PixelWidth / PixelHeight;
            float half = orthographic ? orthographicSize : MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(half * aspect, half);
        }

        /// <summary>Screen pixels (bottom-left origin); z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Vector2 half = HalfExtent();
            // A perspective view divides by the depth; a point behind the camera comes out mirrored, as in Unity.
            float divide = orthographic ? 1f : local.z;
            float nx = local.x / (divide * half.x), ny = local.y / (divide * half.y);
            return new Vector3(PixelX + (nx + 1f) * 0.5f * PixelWidth, PixelY + (ny + 1f) * 0.5f * PixelHeight, local.z);
        }

        /// <summary>The ray from the near plane through a screen pixel (bottom-left origin).</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector2 half = HalfExtent();
            float nx = (position.x - PixelX) / PixelWidth * 2f - 1f, ny = (position.y - PixelY) / PixelHeight * 2f - 1f;
            Quaternion rotation = transform.rotation;
            if (orthographic)
                return new Ray(transform.position + rotation * new Vector3(nx * half.x, ny * half.y, nearClipPlane), rotation * Vector3.forward);
            Vector3 direction = new Vector3(nx * half.x, ny * half.y, 1f);
            return new Ray(transform.position + rotation * (direction * nearClipPlane), rotation * direction);
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>Where ReadPixels reads from; null is the screen.</summary>
        public static RenderTexture active { get; set; }
        /// <summary>The plain image's one colour (what the last Render cleared it to).</summary>
        internal Color color = Color.clear;

        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        /// <summary>There is no GPU memory to give back; the texture is simply dropped.</summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class ScreenCapture
    {
        /// <summary>A plain image of the screen's size in the main camera's clear colour.</summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            shot.Fill(0, 0, Screen.width, Screen.height, Camera.ScreenColor());
            return shot;
        }
    }
}
