/*
 * Runs the built VepaTestClient as a separate dotnet process against the server the shared fixture
 * started, and checks what it prints and saves. Each run gets a fresh directory from the fixture,
 * so a saved file can only come from that run.
 */
using System;
using System.Diagnostics;
using System.IO;

using Xunit;

namespace Vepa.Tests
{
    [Collection("Server")]
    public class TestClientTests
    {
        readonly ServerFixture fixture;

        public TestClientTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Runs the built client in the given directory with standard input closed and returns
        /// what it printed.
        /// </summary>
        static string RunClient(string directory, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VepaTestClient.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using Process client = Process.Start(start);
            // Closed at once, so any read from standard input in the client sees end of file.
            client.StandardInput.Close();
            // Reading all output before WaitForExit keeps a full output pipe from stalling the
            // client while the test waits on it.
            string output = client.StandardOutput.ReadToEnd();
            client.WaitForExit();
            return output;
        }

        [Fact]
        public void Client_ListsTheStoredVersions()
        {
            Assert.Contains("Version: 0   Release: ", RunClient(fixture.NewDirectory()));
        }

        [Fact]
        public void Client_SavesVersion0AsPdf()
        {
            string directory = fixture.NewDirectory();
            RunClient(directory, "vepa");

            Assert.Equal(fixture.Version0Bytes, File.ReadAllBytes(Path.Combine(directory, "0.pdf")));
        }
    }
}
