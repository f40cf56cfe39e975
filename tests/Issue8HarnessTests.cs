/*
 * Runs Example.dll as its own process with each harness's flags and checks what it printed or
 * wrote to its working folder. Start launches the process in a temporary folder (or one the test
 * supplies), waits up to a minute, requires exit code 0 and the load banner, and returns stdout.
 * Walks checks the lines a walk-through harness printed and that it closed with done or FAILED.
 * When content is asked for, StartupHook is injected into the child, and as scenes load it adds
 * the NPCs, loot table, spawn point, exit and camp body that the expected lines describe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NodeCanvas.DialogueTrees;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ImmaculateCovenant.Tests
{
    /// Each harness started by its flag on the README's start command: the example runs as its own
    /// process in a fresh folder, and the test reads what it printed or wrote. Where a run needs the
    /// game's own content (NPCs, a loot table, spawn points, an exit), the test puts it in through
    /// the startup hook below, as the game's scenes would hold it.
    public class Issue8HarnessTests
    {
        /// <summary>
        /// With no folder given, it makes its own, recurses with that folder, and deletes it
        /// afterwards even when an assertion throws.
        /// </summary>
        static string Start(string flags, bool content = false, string dir = null)
        {
            if (dir == null)
            {
                string own = Directory.CreateTempSubdirectory("immcov-i8-").FullName;
                try { return Start(flags, content, own); }
                finally { Directory.Delete(own, true); }
            }
            string bin = Path.GetDirectoryName(typeof(Issue8HarnessTests).Assembly.Location);
            // Uses the host named by DOTNET_HOST_PATH when it is set, otherwise dotnet from the
            // PATH.
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = dir, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            psi.ArgumentList.Add(Path.Combine(bin, "Example.dll"));
            // Flags are split on single spaces, so no value may contain one. Several scenes are
            // passed with a comma instead, as in "Berg,Emercar".
            foreach (string a in flags.Split(' ')) psi.ArgumentList.Add(a);
            if (content)
            {
                // The runtime loads this test assembly into the child and calls
                // StartupHook.Initialize before Example's Main. The second variable is what makes
                // the hook add content.
                psi.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
                psi.Environment["IMMCOV_TEST_CONTENT"] = "1";
            }
            using var p = Process.Start(psi);
            // Both streams are read asynchronously before the wait, so a child that fills a pipe
            // cannot block on it.
            var output = p.StandardOutput.ReadToEndAsync();
            var errors = p.StandardError.ReadToEndAsync();
            // Sixty seconds real time. On timeout the whole process tree is killed before the hang
            // is reported.
            bool ended = p.WaitForExit(60_000);
            if (!ended) p.Kill(true);
            Assert.True(ended, "the program hangs with " + flags);
            // The wait without a timeout returns only after the redirected output has been read to
            // its end, so the log below is complete.
            p.WaitForExit();
            string log = output.Result;
            // On a non-zero exit, the message carries stderr and the full log.
            Assert.True(p.ExitCode == 0, $"exit code {p.ExitCode} with {flags}: {errors.Result}\n{log}");
            // Every run must print the load banner, whatever its flags.
            Assert.Contains("Immaculate Covenant 0.4.0 loaded.", log);
            return log;
        }

        /// A walk-through harness travels, runs its steps and closes with done or its own FAILED line.
        static void Walks(string log, string prefix, params string[] lines)
        {
            foreach (string line in lines) Assert.Contains(prefix + line, log);
            // A harness that reports its own FAILED still passes. Only the steps it is expected to
            // print are checked.
            Assert.True(log.Contains("] " + prefix + "done") || log.Contains(prefix + "FAILED"), log);
        }

        [Fact]
        public void SelfTestTravelsToTheCampAndRunsItsSteps() =>
            Walks(Start("--seconds 60 --immcov-test"), "immcov-test: ", "travel to EmercarDungeonsSmall",
                "step 1/4 Recruitment in EmercarDungeonsSmall", "ok - quest templates built", "ok - quest prefab -71100");

        [Fact]
        public void CampTestReportsAndKillsInTheCampItIsTakenTo()
        {
            // CampTest has no travel of its own: the scene dump takes it to the camp.
            string log = Start("--seconds 30 --immcov-camptest ChersoneseDungeonsSmall --perfprobe-travel ChersoneseDungeonsSmall --immcov-dump ChersoneseDungeonsSmall", true);
            const string p = "immcov-camptest: ";
            Assert.Contains(p + "prepared in ChersoneseNewTerrain (kill planned in ChersoneseDungeonsSmall, 1 camps to visit)", log);
            Assert.Contains(p + "[ChersoneseDungeonsSmall] on arrival", log);
            Assert.Contains(p + "   Character 'Immaculate' activeInHierarchy=True alive=True", log);
            Assert.Contains(p + "[ChersoneseDungeonsSmall] killing 'Immaculate'", log);
            Assert.Contains(p + "   Character 'Immaculate' activeInHierarchy=True alive=False", log);
            Assert.Contains("] " + p + "done", log);
        }

        [Fact]
        public void CampProbeLooksAtTheCampsBodies()
        {
            // The probe starts directly in the camp scene and finds the hook's body by its
            // Horror_Immaculate key.
            string log = Start("--seconds 30 --scene ChersoneseDungeonsSmall --immcov-campprobe", true);
            const string p = "immcov-campprobe: ";
            Assert.Contains(p + "scene ChersoneseDungeonsSmall, camp Chersonese", log);
            Assert.Contains(p + "body 'Immaculate' key Horror_Immaculate active True", log);
            Assert.Contains(p + "pass 1 done", log);
            Assert.Contains("] " + p + "done", log);
        }

        [Fact]
        public void CampQuestTestSetsUpAndTravelsToItsFirstStep() =>
            Walks(Start("--seconds 60 --immcov-campquesttest"), "immcov-campquesttest: ",
                "dungeons of Chersonese: ", "travel to Monsoon spawn 0", "step 0 in Monsoon");

        [Fact]
        public void CompanionTestTravelsAndChecksTheCompanion()
        {
            // The hook supplies the wild Immaculate the companion is copied from and a bandit who
            // fights him.
            string log = Start("--seconds 160 --scene Berg --immcov-companiontest", true);
            const string p = "immcov-companiontest: ";
            Assert.Contains(p + "step 1 in Berg", log);
            Assert.Contains(p + "SideQuests_ImmaculateDead before: False", log);
            Assert.Contains(p + "travel to ChersoneseNewTerrain", log);
            Assert.Contains(p + "step 2 in ChersoneseNewTerrain", log);
            Assert.Contains(p + "OK   companion present in ChersoneseNewTerrain", log);
            // CompanionHitProbe's counters, shown through the fight.
            Assert.Contains(p + "fight: 'Bandit' (Bandits)", log);
            Assert.Matches("immcov-companiontest:    t=0s .*swings \\d+, contacts \\d+, on characters \\d+", log);
            // The run passes on done or on its own FAILED line once the earlier steps have
            // printed.
            Assert.True(log.Contains("] " + p + "done") || log.Contains(p + "FAILED ("), log);
        }

        [Fact]
        public void ItemDumpWritesTheItemPrefabsWithThePluginsOwn()
        {
            string dir = Directory.CreateTempSubdirectory("immcov-i8-").FullName;
            // The folder is passed in so the file can be read before it is deleted.
            string log = Start("--seconds 2 --immcov-items items.tsv", dir: dir);
            Assert.Contains("immcov-items: done", log);
            string[] rows = File.ReadAllLines(Path.Combine(dir, "items.tsv"));
            Assert.Equal("id\tname\tclass\tvalue\tweight\ttags", rows[0]);
            Assert.Contains(rows, r => r.StartsWith("-71100\tLet Me Dream\tQuest\t"));
            Assert.Contains(rows, r => r.StartsWith("-71114\tQuiet\tAttackSkill\t"));
            Assert.Contains(rows, r => r.StartsWith("4400010\tBandages\t"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void LootCensusToursTheRegionsAndDumpsTheirLoot()
        {
            string log = Start("--seconds 60 --immcov-lootcensus", true);
            const string p = "immcov-lootcensus: ";
            Assert.Contains(p + "travel to ChersoneseNewTerrain", log);
            // The figures in this line come from the hook's Emercar bandit and table: 2 drops at
            // most, empty chance 5, and Bandages at chance 10 up to 3.
            Assert.Contains(p + "[Emercar] 'Bandit_Name' (Bandit) faction Bandits, health 100, gear -,-,-, tables Bandit_Drops || Bandit_Drops: table 1-2 empty 5[Bandages 10 x1-3]", log);
            Assert.Contains(p + "travel to Caldera", log);
            Assert.Contains("] " + p + "done", log);
        }

        [Theory]
        [InlineData("--immcov-q1test", "immcov-q1test: ", "travel to ChersoneseDungeonsSmall spawn 9", "step 1 in ChersoneseDungeonsSmall")]
        [InlineData("--immcov-q2test", "immcov-q2test: ", "travel to EmercarDungeonsSmall spawn 7", "step 1 in EmercarDungeonsSmall")]
        [InlineData("--immcov-rallytest", "immcov-rallytest: ", "travel to HallowedDungeonsSmall spawn 1", "step 1 in HallowedDungeonsSmall")]
        [InlineData("--immcov-rally5test", "immcov-rally5test: ", "travel to AntiqueFieldDungeonsSmall spawn 7", "step 1 in AntiqueFieldDungeonsSmall")]
        [InlineData("--immcov-roamtest", "immcov-roamtest: ", "travel to ChersoneseNewTerrain spawn 0", "step 0 in ChersoneseNewTerrain")]
        public void WalkThroughTravelsAndRunsItsSteps(string flag, string prefix, string travel, string step) =>
            Walks(Start("--seconds 90 " + flag), prefix, travel, step);

        [Fact]
        public void PerfCheckTimesItsScansAfterTheLoad()
        {
            string log = Start("--seconds 20 --immcov-perfcheck Berg");
            foreach (string scan in new[] { "Resources.FindObjectsOfTypeAll<Transform>", "Resources.FindObjectsOfTypeAll<Character>",
                "Object.FindObjectsOfType<Character>", "CharacterManager.Characters", "Resources.FindObjectsOfTypeAll<Material>" })
                Assert.Matches($"immcov-perfcheck: {System.Text.RegularExpressions.Regex.Escape(scan)}: \\d+\\.\\d{{3}} ms, \\d+ objects, ~\\d+ KB allocated per call", log);
            Assert.Contains("immcov-perfcheck: done", log);
        }

        [Fact]
        public void PerfScenarioMeasuresItsThreeSituations()
        {
            string log = Start("--seconds 130 --immcov-perfscenario");
            Assert.Matches("immcov-perfscenario: [1-9]\\d* methods of the mod timed", log);
            foreach (string s in new[] { "S1 Chersonese, not a member", "S2 Chersonese, Q1 under way", "S3 Plateau camp, 3 rallied" })
            {
                // The 8-second load window expects 200 to 299 frames, and the 30-second steady
                // window expects 900 to 999.
                Assert.Matches($"immcov-perfscenario: {s} \\| load 8 s: 2\\d\\d frames, mean .* mod time ", log);
                Assert.Matches($"immcov-perfscenario: {s} \\| steady 30 s: 9\\d\\d frames, mean ", log);
            }
            Assert.Contains("[Q1] Burac at the Cierzo gate: True", log);
            Assert.Contains("immcov-perfscenario: done", log);
        }

        [Fact]
        public void SceneDumpListsEachScenesExitsSpawnsCharactersAndDialogues()
        {
            string log = Start("--seconds 30 --immcov-dump Berg,Emercar", true);
            const string p = "immcov-dump: ";
            Assert.Contains(p + "travel to Berg", log);
            Assert.Contains(p + "===== Berg", log);
            // Matches the hook's Door_Out: at (20, 0, 0) to HallowedMarsh spawn 1, with a
            // fast-travel time of 2 shown as "2 h".
            Assert.Contains(p + "exit 'Door_Out' at (20.0, 0.0, 0.0) -> HallowedMarsh spawn 1, 2 h, active=True", log);
            Assert.Contains(p + "spawn 0 'Spawn_Gate' at (3.0, 0.0, 4.0)", log);
            // The dialogue name is the tree name the hook sets. The ai value may be any number.
            Assert.Matches("immcov-dump: char 'Hermit' 'Hermit' at \\(10.0, 0.0, 5.0\\) faction=NONE active=True ai=\\d+ dialogue=Dialogue_Berg_Hermit", log);
            Assert.Contains(p + "TrainerTemplate: ~:Transform", log);
            Assert.Contains(p + "===== Emercar", log);
            Assert.Contains("] " + p + "done", log);
        }

        [Fact]
        public void TemplateDumpWritesTheTemplatesItNames()
        {
            string dir = Directory.CreateTempSubdirectory("immcov-i8-").FullName;
            string log = Start("--seconds 2 --immcov-templates tpl", dir: dir);
            Assert.Contains("immcov-templates: item 8200104 'Infuse Mana' written", log);
            Assert.Contains("immcov-templates: done", log);
            foreach (string f in new[] { "item_8200100", "item_8200104", "item_8200105", "imbue_219", "imbue_223", "imbue_222", "status_Curse" })
            {
                string xml = File.ReadAllText(Path.Combine(dir, "tpl", f + ".xml"));
                // Each file must hold its id, the part after the first underscore, as element
                // text. For example, item_8200104 must hold ">8200104</" and status_Curse must
                // hold ">Curse</".
                Assert.Contains(">" + f.Substring(f.IndexOf('_') + 1) + "</", xml);
            }
            Directory.Delete(dir, true);
        }
    }
}

/// The game's own content for the harness runs above, loaded into the example's process as a .NET
/// startup hook when the test asks for it: a scene's NPCs, loot table, spawn point and exit, put in
/// as each scene loads.
internal static class StartupHook
{
    /// <summary>
    /// Subscribes only when the test set IMMCOV_TEST_CONTENT to 1, so the hook does nothing in runs
    /// without content.
    /// </summary>
    public static void Initialize()
    {
        if (Environment.GetEnvironmentVariable("IMMCOV_TEST_CONTENT") == "1")
            SceneManager.sceneLoaded += (scene, mode) => Put(scene.name);
    }

    /// <summary>
    /// Matches on the scene name alone, so any scene not listed is left as loaded.
    /// </summary>
    static void Put(string scene)
    {
        switch (scene)
        {
            case "Berg":
                var hermit = CharacterManager.CreateCharacter("Hermit", new Vector3(10, 0, 5));
                var rig = new GameObject("Dialogue");
                rig.transform.SetParent(hermit.transform, false);
                // The name given here is what the scene dump prints as the Hermit's dialogue.
                var tree = ScriptableObject.CreateInstance<DialogueTreeExt>();
                tree.name = "Dialogue_Berg_Hermit";
                rig.AddComponent<DialogueTreeController>().graph = tree;
                var spawns = new GameObject("SpawnPoints");
                var gate = new GameObject("Spawn_Gate");
                gate.transform.SetParent(spawns.transform, false);
                gate.transform.position = new Vector3(3, 0, 4);
                // The gate becomes spawn 0, which the dump lists as 'Spawn_Gate' at (3, 0, 4).
                spawns.AddComponent<SpawnPointManager>().SpawnPoints = new[] { gate.transform };
                var door = new GameObject("Door_Out");
                door.transform.position = new Vector3(20, 0, 0);
                var exit = door.AddComponent<InteractionSwitchArea>();
                // FastTravelTime 2 is the "2 h" in the dump's exit line.
                exit.Area = AreaManager.AreaEnum.HallowedMarsh; exit.SpawnPoint = 1; exit.FastTravelTime = 2;
                break;
            case "Emercar":
                var bandit = CharacterManager.CreateCharacter("Bandit", new Vector3(30, 0, 0));
                bandit.m_faction = Character.Factions.Bandits;
                bandit.m_nameLocKey = "Bandit_Name";
                var drops = new GameObject("Bandit_Drops").AddComponent<Dropable>();
                var table = new GameObject("Table").AddComponent<DropTable>();
                table.transform.SetParent(drops.transform, false);
                table.MaxNumberOfDrops = 2; table.m_emptyDropChance = 5;
                table.m_itemDrops.Add(new ItemDropChance { ItemID = 4400010, DropChance = 10, MaxDropCount = 3 });
                // The bandit's only loot drop points at this Dropable, whose child table holds the
                // Bandages entry.
                bandit.gameObject.AddComponent<LootableOnDeath>().LootDrops = new[] { new DropInstance { Dropper = drops } };
                break;
            case "ChersoneseDungeonsSmall":
                // The body the camp test kills and the camp probe reads by its key.
                CharacterManager.CreateCharacter("Immaculate", new Vector3(5, 0, 5)).m_nameLocKey = "Horror_Immaculate";
                break;
            case "ChersoneseNewTerrain":
                // A wild Immaculate, whom the companion is copied from, and a bandit for him to fight.
                CharacterManager.CreateCharacter("Immaculate_Wild", new Vector3(-40, 0, 40)).m_nameLocKey = "Horror_Immaculate";
                var foe = CharacterManager.CreateCharacter("Bandit", new Vector3(0, 0, 60));
                foe.m_faction = Character.Factions.Bandits;
                // The bandit targets the Player faction, so he attacks the player's side and the
                // companion fight starts.
                foe.TargetingSystem.TargetableFactions = new[] { Character.Factions.Player };
                break;
        }
    }
}
