/*
 * Tests the AI DESIGN panel against a local image server run as a child process, with its address
 * handed to the game through the CK_AI_IMAGE_ENDPOINT environment variable. The constructor signs
 * in and clears that variable; StartServer picks a free port, launches the server and waits for
 * its ready line. One test generates, saves and applies an image; the other covers a missing
 * provider, a blank prompt and a failing endpoint. Dispose clears the variable and stops the
 * server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

namespace TorreTor.Tests
{
    /// <summary>AI DESIGN against the stand-in image service (stubs/AiServer), started here as a process.</summary>
    public class AiDesignJobTests : GameTest
    {
        /// <summary>
        /// Null until StartServer runs; Dispose checks for that before stopping it.
        /// </summary>
        Process server;
        string serverRoot;

        public AiDesignJobTests()
        {
            SignIn();
            // The variable belongs to the whole test process, so it is cleared here so that a
            // provider is only configured when a test sets one.
            Environment.SetEnvironmentVariable("CK_AI_IMAGE_ENDPOINT", null);
        }

        /// <summary>Starts the server's built dll (beside this test's output, or in its own bin folder) on a free port.</summary>
        void StartServer()
        {
            string here = AppContext.BaseDirectory;
            // Two candidate folders are made from this test's output folder; First throws if
            // neither holds AiServer.dll.
            string dll = new[] { here.Replace("/TorreTor.Tests/", "/AiServer/"), here.Replace("/tests/TorreTor.Tests/", "/stubs/AiServer/") }
                .Select(dir => Path.Combine(dir, "AiServer.dll")).First(File.Exists);
            // Port 0 makes the system choose a free port, and the listener is stopped at once so
            // the server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // DOTNET_HOST_PATH is used when set, otherwise dotnet from the path; standard output
            // is redirected so the ready line can be read.
            server = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { ArgumentList = { dll, "--port", port.ToString() }, RedirectStandardOutput = true });
            // ReadLine blocks until the server prints its first line, so no request is sent before
            // it listens.
            Assert.StartsWith("AI image stand-in listening", server.StandardOutput.ReadLine());
            serverRoot = "http://127.0.0.1:" + port + "/";
        }

        /// <summary>Runs frames, giving the web requests real time, until the text shows.</summary>
        void WaitFor(string text) => Assert.True(FramesUntil(() => Shows(text)), "not shown: " + text);

        void OpenAiDesign()
        {
            Click("Build — opens");
            Click("AI DESIGN");
        }

        [Fact]
        public void GeneratedImageIsSavedAndAppliedAsTexture()
        {
            StartServer();
            Environment.SetEnvironmentVariable("CK_AI_IMAGE_ENDPOINT", serverRoot + "generate");
            Click("Build — opens");
            Click("adds Wooden Crate");
            OpenAiDesign();
            TypeInto("WHAT SHOULD THE AI CREATE?", "mossy stone wall");
            Click("9:16");
            Click("Game Texture");
            Click("GENERATE IMAGE");
            WaitFor("Image created and saved.");
            // The 9:16 choice gives a 360 by 640 image, and exactly one design file must be saved.
            Assert.Equal((360, 640), PngSize(Directory.GetFiles(DataPath("TorreTor", "AIDesigns"), "AI-Design-*.png").Single()));

            Click("APPLY AS TEXTURE");
            Assert.StartsWith("Dropped AI-Design-", Sandbox.Status);
            Texture applied = Sandbox.Selected.GetComponent<Renderer>().material.mainTexture;
            Assert.Equal((360, 640), (applied.width, applied.height));
            Assert.Empty(Errors());
        }

        [Fact]
        public void NoProviderBlankPromptAndARefusal()
        {
            OpenAiDesign();
            // A blank prompt is never sent: the button stays disabled.
            Assert.False(Shown("GENERATE IMAGE").Enabled);
            TypeInto("WHAT SHOULD THE AI CREATE?", "castle");
            Click("GENERATE IMAGE");
            Assert.True(Shows("No AI image provider is configured. Set CK_AI_IMAGE_ENDPOINT to your text-to-image service adapter."));

            StartServer();
            // An unknown path on a running server makes the request fail; afterwards the button is
            // enabled again and no designs folder was created.
            Environment.SetEnvironmentVariable("CK_AI_IMAGE_ENDPOINT", serverRoot + "nowhere");
            Click("GENERATE IMAGE");
            WaitFor("Image generation failed:");
            Assert.True(Shown("GENERATE IMAGE").Enabled);
            Assert.False(Directory.Exists(DataPath("TorreTor", "AIDesigns")));
        }

        public override void Dispose()
        {
            Environment.SetEnvironmentVariable("CK_AI_IMAGE_ENDPOINT", null);
            // The process is killed and waited for so it is gone before the next test starts.
            if (server != null) { server.Kill(); server.WaitForExit(); server.Dispose(); }
            base.Dispose();
        }
    }
}
