/*
 * Runs once after the first scene loads. Unless a SandboxController already exists, it builds a
 * minimal world: a camera, a flat ground plot, and one runtime object that carries the sandbox,
 * relay multiplayer, analytics and UI components. The Initialize calls run in dependency order:
 * the sandbox gets the camera first, multiplayer then binds to the sandbox, and the UI receives
 * all three services last.
 */
using TorreTor.Social;
using TorreTor.UI;
using TorreTor.World;
using UnityEngine;

namespace TorreTor
{
    public static class TorreTorBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void CreateWorld()
        {
            // Returning early when a SandboxController is found means a prepared scene gets no
            // second ground or runtime object.
            if (Object.FindFirstObjectByType<SandboxController>() != null) return;

            Camera camera = Camera.main;
            if (camera == null)
            {
                GameObject cameraObject = new GameObject("Main Camera");
                camera = cameraObject.AddComponent<Camera>();
                // The tag lets later Camera.main lookups find this created camera.
                cameraObject.tag = "MainCamera";
            }
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.66f, 0.86f, 0.98f);

            GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "Blank Build Plot";
            // A cube 0.5 thick centred at y = -0.25 has its top face at y = 0, and the 30 by 30
            // scale spans -15 to 15 on X and Z.
            ground.transform.SetPositionAndRotation(new Vector3(0f, -0.25f, 0f), Quaternion.identity);
            ground.transform.localScale = new Vector3(30f, 0.5f, 30f);

            // URP Lit is tried first, with the built-in Standard shader as fallback; if neither is
            // found, the ground keeps its default material.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            if (shader != null)
            {
                Material material = new Material(shader);
                material.color = new Color(0.08f, 0.32f, 0.38f);
                // The property check avoids setting a float the chosen shader does not define.
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.12f);
                ground.GetComponent<Renderer>().material = material;
            }

            GameObject runtimeObject = new GameObject("TorreTor Runtime");
            SandboxController sandbox = runtimeObject.AddComponent<SandboxController>();
            RelayMultiplayerService multiplayer = runtimeObject.AddComponent<RelayMultiplayerService>();
            AdminAnalyticsService analytics = runtimeObject.AddComponent<AdminAnalyticsService>();
            KingdomUI ui = runtimeObject.AddComponent<KingdomUI>();
            sandbox.Initialize(camera);
            multiplayer.Initialize(sandbox);
            ui.Initialize(sandbox, multiplayer, analytics);
        }
    }
}
