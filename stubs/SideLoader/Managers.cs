// Stand-in for SideLoader: CustomQuests (quest events), CustomTextures (icons to and from PNG files) and Serializer (templates to XML); not the real library.
using System.IO;
using System.Xml.Serialization;
using UnityEngine;

namespace SideLoader.Managers
{
    public static class CustomQuests
    {
        /// Registers the event's signature under its family with the game's quest event dictionary.
        public static QuestEventSignature CreateQuestEvent(string UID, bool isTimedEvent, bool isStackable, bool savable, string familyName, string eventName, string description)
        {
            var sig = new QuestEventSignature(UID) { EventName = eventName, IsStackable = isStackable };
            QuestEventDictionary.RegisterEvent(familyName, sig);
            return sig;
        }
    }
}

namespace SideLoader
{
    public static class CustomTextures
    {
        /// A texture named after the file, or null when the file is missing or no PNG.
        public static Texture2D LoadTexture(string path, bool mipmap, bool linear)
        {
            if (!File.Exists(path)) return null;
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, mipmap, linear) { name = Path.GetFileNameWithoutExtension(path) };
            return ImageConversion.LoadImage(tex, File.ReadAllBytes(path)) ? tex : null;
        }

        public static Sprite CreateSprite(Texture2D tex) => new Sprite { texture = tex, name = tex.name };

        public static void SaveIconAsPNG(Sprite icon, string dir, string name)
        {
            var png = icon?.texture?.EncodeToPNG();
            if (png == null) { SL.Log.LogWarning($"SaveIconAsPNG: {icon?.name} cannot be encoded, {name}.png not written"); return; }
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), png);
        }
    }

    public static class Serializer
    {
        /// Writes dir/saveName.xml.
        public static void SaveToXml(string dir, string saveName, object obj)
        {
            Directory.CreateDirectory(dir);
            using var file = File.Create(Path.Combine(dir, saveName + ".xml"));
            new XmlSerializer(obj.GetType()).Serialize(file, obj);
        }
    }
}
