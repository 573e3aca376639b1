/*
 * Checks how the katanas look and sound. It covers the models built onto the item prefabs, the
 * tinted fallback when a config file turns the model off, and swing sounds against the volume
 * setting. It also covers the parry's timed effects, blade shapes read from the models, the
 * trail's points, and the scabbard and wakizashi shown at the hip. Checks go through prefabs from
 * ObjectDB, objects found by name, the AudioSource.Played record and a private field read through
 * Harmony's Traverse.
 */
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Iaido_Katana.Tests
{
    public class LookTests
    {
        [Fact]
        public void EachKatanaGetsItsModelOverTheHiddenBaseWeapon()
        {
            Host.Start(StartTests.NewRoot());
            foreach (string prefab in new[] { "IaidoKatanaSteel", "IaidoKatanaFlametal", "IaidoKatanaThunderblood" })
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
                // First throws if a prefab has no child named katana, so a missing model fails the
                // test here.
                Transform model = item.GetComponentsInChildren<Transform>(true).First(t => t.name == "katana");
                Assert.True(model.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
                Assert.NotNull(model.GetComponent<BoxCollider>());
                // the base weapon's own renderers, not the lightning and glow the mod lays over the blade
                Assert.All(item.GetComponentsInChildren<MeshRenderer>(true).Where(r => !r.transform.IsChildOf(model) && !r.GetComponentsInParent<Transform>(true).Any(t => t.name == "VFX" || t.name.StartsWith("IaidoKatana_"))), r => Assert.False(r.enabled));
            }
        }

        [Fact]
        public void WithTheModelOffTheBaseWeaponIsTintedInstead()
        {
            string root = StartTests.NewRoot();
            Directory.CreateDirectory(Path.Combine(root, "config"));
            // The config file is written before Host.Start, with KatanaModel set to false under
            // [Visual], so that start builds the items without the model.
            File.WriteAllText(Path.Combine(root, "config", Plugin.ModGuid + ".fixed"), "[Visual]\nKatanaModel = false\n");
            Host.Start(root);
            GameObject item = ObjectDB.instance.GetItemPrefab("IaidoKatanaSteel");
            Assert.DoesNotContain(item.GetComponentsInChildren<Transform>(true), t => t.name == "katana");
            Assert.All(item.GetComponentsInChildren<MeshRenderer>(true), r => Assert.EndsWith("_iaido", r.sharedMaterial.name));
        }

        [Fact]
        public void TheHeavySwingsSoundScalesWithTheSlashVolumeAndIsSilentAtZero()
        {
            Host.Start(StartTests.NewRoot());
            // Played only grows, so counting from its length before the swing checks just this
            // swing's sounds.
            int from = AudioSource.Played.Count;
            SwingTests.Swings(1, true);
            var played = AudioSource.Played.Skip(from).Where(p => p.Clip.StartsWith("Player_Movement_SwordSwing") || p.Clip.Contains("swell")).ToList();
            Assert.NotEmpty(played);
            Host.Set("Visual.SlashSoundVolume", "0");
            from = AudioSource.Played.Count;
            SwingTests.Swings(1, true);
            // At volume 0 no such clip is played at all, rather than played silently.
            Assert.DoesNotContain(AudioSource.Played.Skip(from), p => p.Clip.StartsWith("Player_Movement_SwordSwing") || p.Clip.Contains("swell"));
        }
    
        [Fact]
        public void TheParrysCutShowsItsGlintAndAfterimageAndEachGoesWhenItsTimeRunsOut()
        {
            Host.Start(StartTests.NewRoot());
            Host.Press(block: true);
            Host.Hit(StandInWorld.SpawnCreature("Draugr", Host.Player.transform.forward * 1.5f, 800f), Host.Player, 40f);
            Frames.Run(0.25f);
            Assert.NotNull(GameObject.Find("IaidoKatana_glint"));
            Assert.NotNull(GameObject.Find("IaidoKatana_afterimage"));
            // After three more runs past the 0.25, both effects must have timed out and been
            // removed.
            Frames.Run(3f);
            Assert.Null(GameObject.Find("IaidoKatana_glint"));
            Assert.Null(GameObject.Find("IaidoKatana_afterimage"));
        }
    
        [Fact]
        public void TheModelsAreReadFromTheirObjFilesWithTheScabbardsMouthAndTheBladesSpine()
        {
            Host.Start(StartTests.NewRoot());
            Assert.True(Vector3.Distance(new Vector3(0f, 0.45f, 0f), KatanaModel.SayaMouthFor("steel")) < 0.001f);
            BladeShape blade = KatanaModel.ShapeFor("steel");
            Assert.Equal(blade.Spine.Length, blade.Half.Length);
            Assert.True(blade.Spine.Length > 2);
            // Each spine point lies higher than the one before, so the spine runs up the blade
            // with no repeats.
            Assert.True(blade.Spine.Zip(blade.Spine.Skip(1), (a, b) => b.y > a.y).All(up => up));
            Assert.True(blade.Strip.vertexCount > 0);
        }
    
        [Fact]
        public void TheTrailFillsAFastTurnAndItsPointsAgeOut()
        {
            Host.Start(StartTests.NewRoot());
            BladeTrail trail = BladeTrail.Make(Host.Player.transform, 0);
            var blade = new GameObject("blade").transform;
            // _points is private, so Traverse reads its Count by reflection.
            var points = HarmonyLib.Traverse.Create(trail).Field("_points");
            trail.Sample(blade, true, KatanaLook.Steel);
            Frames.Tick();
            blade.rotation = Quaternion.Euler(0f, 40f, 0f);
            trail.Sample(blade, true, KatanaLook.Steel);
            // A 40-degree turn between two samples one tick apart yields 8 points, more than the
            // two samples alone, so the gap is filled in.
            Assert.Equal(8, points.Property("Count").GetValue<int>());
            Frames.Run(0.3f);
            trail.Sample(blade, false, KatanaLook.Steel);
            // After 0.3 of running and a sample with false, every point has aged out.
            Assert.Equal(0, points.Property("Count").GetValue<int>());
        }
    
        [Fact]
        public void TheBladesSpineFollowsItsSlicesToAPointedTip()
        {
            var vertices = new System.Collections.Generic.List<Vector3>();
            // 21 slices from y 0 to 1, each a left and a right point at plus and minus half. Half
            // shrinks from 0.02 to 0 at the tip, so at y 0.5 it is 0.01.
            for (int i = 0; i <= 20; i++)
            {
                float y = i / 20f, half = 0.02f * (1f - y);
                vertices.Add(new Vector3(-half, y, 0f));
                vertices.Add(new Vector3(half, y, 0f));
            }
            BladeShape blade = BladeFx.Shape(vertices, 0.5f);
            // With 0.5 passed, the spine begins above y 0.5 and ends at the tip (y 1), where the
            // half width is 0.
            Assert.True(blade.Spine[0].y > 0.5f);
            Assert.Equal(1f, blade.Spine[blade.Spine.Length - 1].y, 0.001f);
            Assert.Equal(0f, blade.Half[blade.Half.Length - 1]);
            Assert.True(blade.Half[0] > blade.Half[blade.Half.Length - 2]);
            // The slices are symmetric about x 0, so every spine point keeps x at 0.
            Assert.All(blade.Spine, p => Assert.Equal(0f, p.x, 0.001f));
        }
    
        [Fact]
        public void TheFlametalBladeCarriesLightningWithItsGlowShellAndTheSteelNone()
        {
            Host.Start(StartTests.NewRoot());
            Transform lightning = ObjectDB.instance.GetItemPrefab("IaidoKatanaFlametal").GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "IaidoKatana_lightning");
            Assert.NotNull(lightning);
            Assert.Contains(lightning.GetComponentsInChildren<Transform>(true), t => t.name == "glow");
            Assert.DoesNotContain(ObjectDB.instance.GetItemPrefab("IaidoKatanaSteel").GetComponentsInChildren<Transform>(true), t => t.name == "IaidoKatana_lightning");
        }
    
        /// <summary>
        /// Needs the object found, active in the hierarchy and its MeshRenderer enabled; failing
        /// any of these counts as hidden.
        /// </summary>
        private static bool Shown(string name) => GameObject.Find(name) is GameObject go && go.activeInHierarchy && go.GetComponent<MeshRenderer>().enabled;

        [Fact]
        public void TheScabbardHangsAtTheHipWhileOnAndTheThunderbloodBringsItsWakizashi()
        {
            Host.Start(StartTests.NewRoot());
            Frames.Run(1f);
            Assert.True(Shown("IaidoKatana_saya"));
            Assert.False(Shown("IaidoKatana_wakizashi"));
            // Turning the scabbard off while running hides it within the next half run.
            Host.Set("Visual.Scabbard", "false");
            Frames.Run(0.5f);
            Assert.False(Shown("IaidoKatana_saya"));

            // A second start with the Thunderblood katana replaces the first, and with it the
            // wakizashi shows.
            Host.Start(StartTests.NewRoot(), "IaidoKatanaThunderblood");
            Frames.Run(1f);
            Assert.True(Shown("IaidoKatana_wakizashi"));
        }
    }
}
