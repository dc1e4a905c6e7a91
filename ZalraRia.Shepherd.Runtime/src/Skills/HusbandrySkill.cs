using System;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Skills;

// Husbandry: the skill of tending animals, registered through Crucible.
public static class HusbandrySkill
{
    static Sprite embedded;
    static bool triedEmbedded;

    // The skill's definition as mapped by Crucible.
    public static SkillDefinition Definition() =>
        GrindstoneSkillsMap.Definition(
            "grindstone_husbandry", "com.cyribex.shepherd",
            "Husbandry", "Tending animals: taming, feeding, breeding and herd care.");

    public static CyribexSkill Register()
    {
        SkillDefinition definition = Definition();
        // Other parts of Shepherd depend on these two names, so a different mapping stops
        // registration with an error instead of going unnoticed.
        if (definition.Identity != "cyribex_husbandry" ||
            definition.PublishKey != "cyribex_husbandry_level")
        {
            throw new InvalidOperationException(
                "Crucible mapped Husbandry to " + definition.Identity + " / " +
                definition.PublishKey + "; Shepherd expects cyribex_husbandry / cyribex_husbandry_level.");
        }
        return CyribexSkills.Register(definition, Icon);
    }

    static Sprite Icon()
    {
        // A headless process has no graphics, so no sprite is loaded.
        if (CyribexHeadless.IsHeadless) { return null; }
        // The embedded load is tried once; a missing resource does not cost a lookup on every
        // call, and the trophy fallback is used instead.
        if (!triedEmbedded)
        {
            triedEmbedded = true;
            embedded = EmbeddedSprite.Load(
                typeof(HusbandrySkill).Assembly, "Shepherd.skill_husbandry.png", "shepherd_husbandry");
        }
        return embedded != null ? embedded : TrophyIcon();
    }

    // Destroys the embedded icon and its texture; the next lookup loads it again.
    public static void ShutdownIcon()
    {
        if (embedded != null)
        {
            Texture2D texture = embedded.texture;
            UnityEngine.Object.Destroy(embedded);
            // The texture is destroyed separately; destroying the sprite alone leaves it loaded.
            if (texture != null) { UnityEngine.Object.Destroy(texture); }
        }
        embedded = null;
        // Resetting the flag lets a later Icon call load the sprite again.
        triedEmbedded = false;
    }

    // Fallback when the embedded sprite is missing: the boar trophy's icon from the item database.
    static Sprite TrophyIcon()
    {
        // Before the item database exists this returns null, so the skill has no icon until a
        // later lookup.
        GameObject prefab = ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab("TrophyBoar")
            : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.GetIcon() : null;
    }
}
