/*
 * Tests the herd book panel: opening and closing it by key, pad chord and menu entry, the list of
 * tames in range, the detail sheet, paging, renaming, and the empty and headless cases. The
 * helpers find the panel under KitCanvas.Front by name and read it back as text. Listed gives the
 * visible animal buttons of the current page, up to eight, and Sheet gives the detail rows as
 * label=value strings. Key binds B, and each test runs the host before pressing so that the
 * binding is picked up.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Shepherd.Breeding;
using ZalraRia.Shepherd.Runtime.Breeding;

namespace ZalraRia.Shepherd.Tests.Runtime;

public class HerdBookTests
{
    private static Tameable Tame(Host host, Vector3 at)
    {
        Tameable tame = host.Spawn("Boar", at).GetComponent<Tameable>();
        // Tame() on the Tameable makes the spawned boar a tame, as the book lists only tames.
        tame.Tame();
        return tame;
    }

    private static void Key(Host host) =>
        host.Setting<KeyboardShortcut>("11 - Interface", "Herd Book Key").Value = new KeyboardShortcut(KeyCode.B);

    private static void Press(KeyCode key)
    {
        CyribexInput.Press(key);
        Host.Run(0.1f);
        CyribexInput.Release(key);
    }

    /// <summary>The herd book's panel when it is open, else null.</summary>
    private static Transform Book()
    {
        Transform panel = KitCanvas.Front.Find("Shepherd_HerdBook");
        // A closed book stays in the hierarchy but is inactive, so being active is what counts as
        // open.
        return panel != null && panel.gameObject.activeSelf ? panel : null;
    }

    /// <summary>
    /// Passing true includes inactive children, so the text is found even when its object is
    /// hidden.
    /// </summary>
    private static string Text(Transform panel, string name) => panel.Find(name).GetComponentInChildren<TMP_Text>(true).text;

    private static void Click(Transform panel, string name)
    {
        panel.Find(name).GetComponent<Button>().onClick.Invoke();
        Host.Run(0.1f);
    }

    /// <summary>The detail sheet as "label=value" lines.</summary>
    private static List<string> Sheet(Transform panel) => panel.Find("AnimalDetails").Cast<Transform>()
        .Select(row => string.Join("=", row.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text))).ToList();

    /// <summary>
    /// The page has eight fixed buttons, Animal0 to Animal7. Those not used on a short page are
    /// inactive and are skipped.
    /// </summary>
    private static List<string> Listed(Transform panel) => Enumerable.Range(0, 8).Select(i => panel.Find("Animal" + i))
        .Where(b => b.gameObject.activeSelf).Select(b => b.GetComponentInChildren<TMP_Text>(true).text).ToList();

    [Fact]
    public void KeyOpensBookWithEachTameInRangeAndClosesIt()
    {
        using var host = new Host();
        Tameable near = Tame(host, new Vector3(3f, 0f, 0f));
        // Level 3 is shown as 2 stars.
        near.m_character.SetLevel(3);
        // A model index of 2 is shown as variant 2.
        near.gameObject.AddComponent<VisEquipment>().m_modelIndex = 2;
        near.SetName("Rosie");
        // The tame at 60 m is beyond the 50 m range, and the untamed boar at 4 m is not a tame, so
        // only Rosie is listed.
        Tame(host, new Vector3(60f, 0f, 0f));
        host.Spawn("Boar", new Vector3(4f, 0f, 0f));
        Key(host);
        Host.Run(0.5f);
        Assert.Null(Book());

        Press(KeyCode.B);
        Transform book = Book();
        Assert.NotNull(book);
        Assert.Equal("Herd Book", Text(book, "Title"));
        Assert.Equal("1 animals within 50 m, page 1 of 1", Text(book, "Count"));
        Assert.Equal(new[] { "Rosie · Boar\n2 stars, variant 2, Hungry" }, Listed(book));
        Assert.Equal(new[] { "Rosie", "Species=Boar", "Stars=2", "Variant=2", "State=Hungry", "Lineage=unknown" }, Sheet(book));
        Assert.False(book.Find("EmptyArea/Empty").gameObject.activeSelf);

        // The same key closes the book again.
        Press(KeyCode.B);
        Assert.Null(Book());
        Press(KeyCode.B);
        Click(Book(), "Close");
        Assert.Null(Book());
    }

    [Fact]
    public void SheetShowsStateLineageAndGrandparents()
    {
        using var host = new Host();
        Tameable mother = Tame(host, new Vector3(20f, 0f, 0f));
        Tameable young = Tame(host, new Vector3(2f, 0f, 0f));
        // The young's record points to mother id m1. The grandparents line, "Old Sow / ", is the
        // mother record's two parent names, the second being empty.
        BreedingStore.WriteLineage(new ZdoKeyStore(mother.m_nview.GetZDO()),
            new LineageRecord("m1", "", "", "Old Sow", "", 1, 3, "Host"));
        BreedingStore.WriteLineage(new ZdoKeyStore(young.m_nview.GetZDO()),
            new LineageRecord("y1", "m1", "s1", "Sow", "Tusk", 2, 12, "Host"));
        // Resetting the feeding timer makes the state Fed, and MakePregnant adds Pregnant.
        young.ResetFeedingTimer();
        young.GetComponent<Procreation>().MakePregnant();
        Key(host);
        Host.Run(0.5f);

        Press(KeyCode.B);
        Assert.Equal(new[] { "Boar", "Species=Boar", "Stars=0", "Variant=unknown", "State=Fed · Pregnant", "Lineage",
            "Generation=2", "Born on day=12", "Breeder=Host", "Mother=Sow", "Grandparents=Old Sow / ", "Sire=Tusk" }, Sheet(Book()));
    }

    [Fact]
    public void NextAndPreviousPageThroughTheHerd()
    {
        using var host = new Host();
        // Nine tames fill the eight slots of page 1 and put one on page 2.
        for (int i = 0; i < 9; i++) Tame(host, new Vector3(1f + i, 0f, 0f)).SetName("Boar " + i);
        Key(host);
        Host.Run(0.5f);
        Press(KeyCode.B);
        Transform book = Book();
        Assert.Equal(8, Listed(book).Count);
        Assert.False(book.Find("Previous").GetComponent<Button>().interactable);
        Assert.Equal("Boar 0", Sheet(book)[0]);
        // Clicking a list button selects that animal for the sheet.
        Click(book, "Animal1");
        Assert.Equal("Boar 1", Sheet(book)[0]);
        Click(book, "Next");
        Assert.Equal(new[] { "Boar 8 · Boar\n0 stars, variant unknown, Hungry" }, Listed(book));
        Assert.Equal("9 animals within 50 m, page 2 of 2", Text(book, "Count"));
        Assert.False(book.Find("Next").GetComponent<Button>().interactable);
        Click(book, "Previous");
        Assert.Equal(8, Listed(book).Count);
    }

    [Fact]
    public void RenameNeedsTheTameWithinReach()
    {
        using var host = new Host();
        // At 8 m the tame is listed but out of reach, so Rename is disabled and a click does
        // nothing.
        Tameable far = Tame(host, new Vector3(8f, 0f, 0f));
        Key(host);
        Host.Run(0.5f);
        Press(KeyCode.B);
        Assert.False(Book().Find("Rename").GetComponent<Button>().interactable);
        Click(Book(), "Rename");
        Assert.Null(Tameable.m_renaming);

        far.transform.position = new Vector3(4f, 0f, 0f);
        Host.Run(0.1f);
        Click(Book(), "Rename");
        Assert.Same(far, Tameable.m_renaming);
        far.SetName("Bristle");
        // The list picks up the new name after 1.1 s.
        Host.Run(1.1f);
        Assert.StartsWith("Bristle", Listed(Book())[0]);
    }

    [Fact]
    public void EmptyHerdShowsTheEmptyPage()
    {
        using var host = new Host();
        Key(host);
        Host.Run(0.5f);
        Press(KeyCode.B);
        Transform book = Book();
        Assert.True(book.Find("EmptyArea/Empty").gameObject.activeSelf);
        Assert.Equal("No tamed animals nearby", book.Find("EmptyArea/Empty/Title").GetComponent<TMP_Text>().text);
        Assert.Empty(Listed(book));
        // With nothing to select, Rename is hidden.
        Assert.False(book.Find("Rename").gameObject.activeSelf);
    }

    [Fact]
    public void PadChordAndMenuEntryOpenTheBook()
    {
        using var host = new Host();
        host.Setting<string>("11 - Interface", "Herd Book Pad Chord").Value = "LB + Y";
        Host.Run(0.5f);
        // LB alone does not open the book. The chord completes on PadButton.Special, which the
        // name "Y" binds to here.
        CyribexInput.PressPad(PadButton.LeftBumper);
        Host.Run(0.1f);
        Assert.Null(Book());
        CyribexInput.PressPad(PadButton.Special);
        Host.Run(0.1f);
        Assert.NotNull(Book());
        Click(Book(), "Close");

        // An unknown button name leaves the chord unbound. Clear drops the pad state left by the
        // earlier presses.
        host.Setting<string>("11 - Interface", "Herd Book Pad Chord").Value = "LB + Nope";
        CyribexInput.Clear();
        CyribexInput.PressPad(PadButton.LeftBumper);
        Host.Run(0.1f);
        Assert.Null(Book());

        // A visible menu lets the test show that invoking the entry closes it.
        Menu menu = new GameObject("_Menu").AddComponent<Menu>();
        menu.Show();
        CyribexMenu.Entry entry = CyribexMenu.Entries.Single(e => e.Id == "shepherd");
        Assert.Equal("Herd Book", entry.Label);
        Assert.True(entry.Invoke());
        Assert.False(Menu.IsVisible());
        Assert.NotNull(Book());
    }

    [Fact]
    public void HeadlessShowsNoBook()
    {
        // The headless flag is static, so it is reset in finally to keep other tests unaffected.
        // No menu entry may be added and no exception may be logged.
        CyribexHeadless.IsHeadless = true;
        try
        {
            using var host = new Host();
            Tame(host, new Vector3(3f, 0f, 0f));
            Key(host);
            Host.Run(0.5f);
            Press(KeyCode.B);
            Assert.DoesNotContain(CyribexMenu.Entries, e => e.Id == "shepherd");
            Assert.DoesNotContain("Exception", host.Log);
        }
        finally { CyribexHeadless.IsHeadless = false; }
    }
}
