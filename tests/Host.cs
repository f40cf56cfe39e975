using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NodeCanvas.DialogueTrees;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImmaculateCovenant.Tests
{
    /// Plays the host's part as the example does: the plugin is booted once per run, and each
    /// test starts a new solo game. Everything the plugin logs is kept in Log.
    internal static class Host
    {
        private static readonly StringWriter output = new StringWriter();
        private static readonly Lazy<bool> booted = new Lazy<bool>(() =>
        {
            Console.SetOut(output);
            Program.Boot();
            return true;
        });

        public static string Log => output.ToString();

        public static void NewGame(string scene = "ChersoneseNewTerrain")
        {
            _ = booted.Value;
            GameHost.StartSoloGame(scene);
        }

        public static Character Player => CharacterManager.Instance.GetFirstLocalCharacter();

        /// The texts of the choices that the running dialogue's menu offers.
        public static List<string> Offered()
        {
            var menu = Assert.IsType<MultipleChoiceNodeExt>(DialogueTree.currentDialogue?.currentNode);
            return menu.offered.Select(i => menu.availableChoices[i].statement.text).ToList();
        }

        /// The player picks the offered choice with that text.
        public static void Pick(string text)
        {
            var offered = Offered();
            int i = offered.IndexOf(text);
            Assert.True(i >= 0, $"'{text}' offered among [{string.Join(" | ", offered)}]");
            Assert.True(DialogueTree.currentDialogue.SelectOption(((MultipleChoiceNodeExt)DialogueTree.currentDialogue.currentNode).offered[i]));
        }
    }
}
