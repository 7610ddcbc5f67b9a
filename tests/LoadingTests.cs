/*
 * Starts the plugin through the test scene and checks that it logs its load, writes the default
 * settings to its cfg file, patches TextInput.IsVisible under its GUID and adds a
 * MarkerManagerWindow to the BepInEx manager object. It then checks that destroying that object
 * removes the patch, and that a second start reads a changed cfg.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using CartographyAdmin;
using HarmonyLib;
using Xunit;

public class LoadingTests
{
    [Fact]
    public void LoadingBindsTheSettingsPatchesTheGameAndDestroyingUnpatches()
    {
        string log = Scene.Log(() => Scene.Start(null));

        Assert.Contains("[Info   :CartographyAdmin] CartographyAdmin 1.0.1 loaded.", log);
        string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, CartographyAdminPlugin.PluginGuid + ".cfg"));
        foreach (string line in new[] { "OpenMenuModifier = Shift", "EditPermission = BuilderOrWard", "UpdateSharedMarkersFromTable = True",
                     "WindowStyle = Valheim", "KeepScrollPosition = True", "ScrollRowsPerStep = 3", "DuplicatesView = False", "DuplicateDistance = 50" })
        {
            Assert.Contains(line, cfg);
        }

        MethodInfo isVisible = typeof(TextInput).GetMethod(nameof(TextInput.IsVisible));
        Assert.Contains(CartographyAdminPlugin.PluginGuid, Harmony.GetPatchInfo(isVisible).Owners);
        Assert.NotNull(Chainloader.ManagerObject.GetComponent<MarkerManagerWindow>());

        UnityEngine.Object.Destroy(Chainloader.ManagerObject);
        // The fallback to an empty array lets this pass whether GetPatchInfo gives null or an
        // owner list without the GUID once the patch is gone.
        Assert.DoesNotContain(CartographyAdminPlugin.PluginGuid, (IEnumerable<string>)Harmony.GetPatchInfo(isVisible)?.Owners ?? new string[0]);

        // The next start reads the changed cfg, and an out-of-range value is clamped.
        Scene.Start("[General]\nWindowStyle = Simple\nScrollRowsPerStep = 99\n");
        Assert.Equal(WindowStyle.Simple, CartographyAdminPlugin.Style.Value);
        Assert.Equal(20, CartographyAdminPlugin.ScrollRowsPerStep.Value);
    }
}
