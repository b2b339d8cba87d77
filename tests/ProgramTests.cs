/*
 * Tests reach the private static members of the Program type in the Launcher assembly through
 * reflection, using Call to invoke methods by name and Field to read or set static fields. The
 * static fields are shared by all the tests, and Url is set before WaitAlive, which takes only a
 * timeout. The server test starts a real process and kills it in a finally block. The theme test
 * edits the current user's registry and puts back any earlier value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

public class ProgramTests {
    /// <summary>
    /// Passing true makes GetType throw if the Launcher assembly cannot be loaded, so the tests
    /// fail at once rather than on a null type.
    /// </summary>
    static readonly Type P = Type.GetType("Program, Launcher", true);

    static object Call(string name, params object[] args) {
        // Only non-public static methods are found, and a wrong name gives a null method, so
        // Invoke throws.
        return P.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
    }

    static FieldInfo Field(string name) { return P.GetField(name, BindingFlags.Static | BindingFlags.NonPublic); }

    [Fact]
    public void StartsTheEngineAndJoinsOnlyItsOwn() {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        object port = Call("FreePort");
        string url = "http://127.0.0.1:" + port;
        Field("Url").SetValue(null, url);
        // The home folder has a random name under the temp path, so each run starts from a folder
        // that does not exist yet.
        Assert.True((bool)Call("StartServer", root, home, port));
        try {
            Assert.True((bool)Call("WaitAlive", TimeSpan.FromSeconds(20)));
            Assert.True((bool)Call("IsOurServer", url, root));
            // The same URL with a different root must be rejected, so a server merely answering is
            // not enough.
            Assert.False((bool)Call("IsOurServer", url, Path.Combine(root, "other")));
        } finally {
            ((Process)Field("server").GetValue(null)).Kill();
        }
    }

    [Fact]
    public void RepliesToThePageParseAsJson() {
        // The embedded quote and the doubled backslash check that both are escaped and come back
        // unchanged.
        var paths = new[] { @"C:\Users\a\\b""c.pdf", @"D:\x y\z.txt" };
        var json = new JavaScriptSerializer();
        var reply = json.Deserialize<Dictionary<string, object>>((string)Call("PathsJson", "pick-files", paths));
        Assert.Equal("pick-files", reply["cmd"]);
        Assert.Equal(paths, ((ArrayList)reply["paths"]).ToArray());
        // An empty input must still give an empty JSON array rather than null or a missing key.
        Assert.Contains("\"paths\":[]", (string)Call("PathsJson", "pick-files", new string[0]));
        string folder = @"C:\Work\""AI\\ready";
        Assert.Equal(folder, json.Deserialize<string>("\"" + Call("JsonEsc", folder) + "\""));
    }

    [Fact]
    public void ThemeIsDarkOnlyForAnExplicitZero() {
        const string path = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        using (var key = Registry.CurrentUser.CreateSubKey(path)) {
            object old = key.GetValue("AppsUseLightTheme");
            try {
                key.SetValue("AppsUseLightTheme", 0);
                Assert.True((bool)Call("SystemPrefersDark"));
                key.SetValue("AppsUseLightTheme", 1);
                Assert.False((bool)Call("SystemPrefersDark"));
                key.DeleteValue("AppsUseLightTheme");
                // With the value deleted, the result is light, so only an explicit zero means
                // dark.
                Assert.False((bool)Call("SystemPrefersDark"));
            } finally {
                // When no value existed before, it stays deleted by the step above.
                if (old != null) key.SetValue("AppsUseLightTheme", old);
            }
        }
    }

    [Fact]
    public void WaitAliveFailsWhenNothingListens() {
        Field("Url").SetValue(null, "http://127.0.0.1:" + Call("FreePort"));
        // Nothing listens on the freed port, so WaitAlive must give up after one second and return
        // false.
        Assert.False((bool)Call("WaitAlive", TimeSpan.FromSeconds(1)));
    }
}
