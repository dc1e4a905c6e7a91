/*
 * Builds and drives a paged window that lists tamed, living animals within a configured range of
 * the local player, with a detail sheet for the chosen one. Tick runs every frame. It registers a
 * menu entry once and calls Clear when the player, network instance, session generation or parent
 * canvas changes. It toggles the window on a key or gamepad chord, and while the window is open it
 * rescans and redraws once per second or when the language changes. Scan fills the shared animals
 * list, nearest first, and keeps the selection by ZDO id. Draw maps the current page onto eight
 * reused buttons, and Fill writes the sheet for the selection. Clear drops the window and the
 * cached state; Shutdown also disposes the menu entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Shepherd.Breeding;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using ZalraRia.Shepherd.Runtime.Breeding;
using ZalraRia.Shepherd.Runtime.Integration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using CyribexPlugin=ZalraRia.Cyribex.Crucible.Plugin;
namespace ZalraRia.Shepherd.Runtime.UI
{
internal static class HerdBook
{
/// <summary>
/// Rows per page. Page 0 shows animals 0–7 and page 1 shows 8–15. The bottom buttons sit on focus
/// row PageSize, below the eight list rows.
/// </summary>
private const int PageSize=8;
private const string MenuId="shepherd";
private static IDisposable menuEntry;private static KitWindow window;private static KitStatSheet sheet;
private static KitEmptyState empty;private static TMP_Text title,count;
private static Button previous,next,rename,close;private static readonly List<Button> buttons=new List<Button>();
private static readonly List<Tameable> animals=new List<Tameable>();
/// <summary>
/// A value of -1 means nothing has been recorded yet. Any mismatch with the session generation in
/// Tick forces Clear before the fields are taken again.
/// </summary>
private static long generation=-1;
/// <summary>
/// The selection is held as a ZDO id rather than a reference, so it survives rescans that rebuild
/// the animals list.
/// </summary>
private static ZDOID selected;private static Player actor;private static ZNet network;
/// <summary>
/// refresh is the unscaled time of the next rescan. Setting it to 0 makes the first open Tick
/// rescan at once.
/// </summary>
private static int page;private static float refresh;private static string language="";
/// <summary>
/// Tick clears everything whenever this is false, so a dead player or a non-owned view closes the
/// book.
/// </summary>
internal static bool Active
{get{return Plugin.Ready&&Plugin.AllowsUi&&NativeHusbandry.Active&&Player.m_localPlayer!=null&&!Player.m_localPlayer.IsDead()&&Player.m_localPlayer.m_nview!=null&&Player.m_localPlayer.m_nview.IsOwner();}}
private static string Text(string key){return ShepherdLocalization.Text(key);}
private static string Local(string token){return LoreText.Literal(Localization.instance!=null?Localization.instance.Localize(token):token);}
/// <summary>
/// Compares squared distances to avoid a square root. For example, a range of 20 accepts any
/// sqrMagnitude up to 400.
/// </summary>
private static bool Valid(Tameable tameable)
{
if(tameable==null||!tameable.IsTamed()||tameable.m_character==null||tameable.m_character.IsDead()||
tameable.m_nview==null||!tameable.m_nview.IsValid()||Player.m_localPlayer==null)return false;
float range=ShepherdSettings.BookRange.Value;
return(tameable.transform.position-Player.m_localPlayer.transform.position).sqrMagnitude<=range*range;
}
/// <summary>
/// Returns null when the selected animal has left range, died or dropped out of the list; callers
/// treat null as no selection.
/// </summary>
private static Tameable Selection()
{
return animals.FirstOrDefault(delegate(Tameable tameable)
{return Valid(tameable)&&tameable.m_nview.GetZDO().m_uid==selected;});
}

internal static void Tick()
{
// menuEntry stays set after the first registration, so this runs once until Shutdown disposes it.
if(Plugin.Ready&&Plugin.AllowsUi&&menuEntry==null)
{menuEntry=CyribexMenu.Register(MenuId,
delegate{return Text("book_title");},
OpenFromMenu,
delegate{return Active&&KitCanvas.Font!=null;},
100);}
if(!Active)
{Clear();return;}
// Rebuilding on a context change keeps the window from holding a stale player, network or canvas,
// including a panel moved off the front canvas.
if(actor!=Player.m_localPlayer||network!=ZNet.instance||generation!=CyribexPlugin.Session.Generation||
(window!=null&&window.Panel!=null&&window.Panel.parent!=KitCanvas.Front))Clear();
actor=Player.m_localPlayer;
network=ZNet.instance;
generation=CyribexPlugin.Session.Generation;
// The key is read under menu rules while the book is open and under world rules otherwise.
InputContext context=window!=null&&window.IsOpen?InputContext.Menu:InputContext.World;

// While open, the book only takes its key when its panel is the topmost sibling.
RectTransform panel=window!=null?window.Panel:null;
// If the panel or its parent is missing while the window is open, the book counts as covered and
// ignores its key.
bool covered=window!=null&&window.IsOpen&&!(panel!=null&&panel.parent!=null&&panel.GetSiblingIndex()==panel.parent.childCount-1);
if(!covered && KitAlmanacDialog.Active==null
   &&(CyribexInput.Pressed(ShepherdSettings.BookKey.Entry,context)
      ||(CyribexInput.Allows(context)&&PadPressed(ShepherdSettings.BookPadChord.Value))))
{if(window!=null&&window.IsOpen)window.Close();else Open();}
if(window==null||!window.IsOpen)return;
// Unscaled time keeps the one-second rescan working when the game's time scale is zero. A language
// change redraws at once.
if(Time.unscaledTime>=refresh||language!=CyribexBlockedOptions.Language)
{refresh=Time.unscaledTime+1f;language=CyribexBlockedOptions.Language;Scan();Draw();}
Tameable selected=Selection();
if(rename!=null)rename.interactable=CanRename(selected);
// Passes the hash of the selected id, or 0 when nothing is selected, with Fill as the callback
// that writes the rows.
sheet?.Refresh(selected==null?0:selected.m_nview.GetZDO().m_uid.GetHashCode(),Fill);
}
private static bool PadPressed(string text)
{
// The chord text is split on '+', and each part is trimmed and de-duplicated, so "A + A + B"
// becomes A and B.
if(!CyribexInput.GamepadActive||string.IsNullOrWhiteSpace(text)||text.Length>128)return false;
string[] parts=text.Split('+').Select(delegate(string s){return s.Trim();}).Distinct(StringComparer.Ordinal).ToArray();
List<PadButton> chord=new List<PadButton>();PadButton button;
// One unparseable part rejects the whole chord.
foreach(string part in parts){if(!GamepadMap.TryParse(part,out button))return false;chord.Add(button);}
// All buttons must be held and at least one newly pressed. Holding the chord therefore toggles
// once rather than every frame.
if(chord.Count==0||!chord.All(CyribexInput.PadHeld)||!chord.Any(CyribexInput.PadDown))return false;
foreach(PadButton match in chord)CyribexInput.PadConsume(match);
return true;
}

private static void OpenFromMenu()
{
// Open refuses while the game menu is visible, so that menu is closed first.
if(Menu.IsVisible())Menu.instance?.OnClose();
if(window?.IsOpen!=true)Open();
}

internal static void Open()
{
if(!Active||KitCanvas.Font==null||CyribexInput.Typing||Menu.IsVisible())return;
if(window==null)
{
// The window is built once and reused across opens until Clear destroys it.
window=KitWindow.Create("Shepherd_HerdBook",new Vector2(850f,570f));
if(window==null)return;
title=global::ZalraRia.Cyribex.Crucible.UI.KitAlmanacDialog.Label(window.Panel,"Title","",new Vector2(20f,-15f),new Vector2(800f,34f),23f);
if(KitCanvas.Heading!=null)title.font=KitCanvas.Heading;
count=global::ZalraRia.Cyribex.Crucible.UI.KitAlmanacDialog.Label(window.Panel,"Count","",new Vector2(20f,-52f),new Vector2(800f,30f),15f);
// Buttons are 48 px apart: button 0 is at y -90 and button 7 at -426, ending at -470 above the
// bottom row at -495.
for(int i=0;i<PageSize;i++)
{
// The loop variable is copied so each delegate captures its own index rather than the final value
// of i.
int index=i;
var button=global::ZalraRia.Cyribex.Crucible.UI.KitButton.Create(window.Panel,"Animal"+i,"",delegate{Select(index);},
new Vector2(20f,-90f-i*48),new Vector2(375f,44f));
buttons.Add(button);window.Focusable(button,0,i);
// Rich text is off so animal names cannot inject markup into labels.
foreach(var text in button.GetComponentsInChildren<TMP_Text>(true)){text.richText=false;text.fontSize=13f;}
}
// Empty state fills the list area when no animals are nearby; it and the detail sheet
// are toggled in Draw().
RectTransform emptyArea=new GameObject("EmptyArea",typeof(RectTransform)).GetComponent<RectTransform>();
emptyArea.gameObject.layer=window.Panel.gameObject.layer;
emptyArea.SetParent(window.Panel,false);
emptyArea.pivot=new Vector2(0f,1f);emptyArea.anchorMax=emptyArea.anchorMin=new Vector2(0f,1f);
emptyArea.anchoredPosition=new Vector2(20f,-90f);
emptyArea.sizeDelta=new Vector2(810f,385f);
empty=KitForged.EmptyState(emptyArea,"Empty",KitForgedArt.EmptyBoar,"","",220f);
// Detail sheet for the selected animal, toggled with the empty state.
sheet=KitStatSheet.Create(window.Panel,"AnimalDetails",new Vector2(415f,-90f),new Vector2(415f,385f));
// Next increments page without a bound because Draw clamps page to the last valid page.
previous=global::ZalraRia.Cyribex.Crucible.UI.KitButton.Create(window.Panel,"Previous","",delegate{page=Math.Max(0,page-1);Draw();},new Vector2(20f,-495f),new Vector2(180f,42f));
next=global::ZalraRia.Cyribex.Crucible.UI.KitButton.Create(window.Panel,"Next","",delegate{page++;Draw();},new Vector2(215f,-495f),new Vector2(180f,42f));
// Rename goes through the animal's own alternate interaction.
rename=global::ZalraRia.Cyribex.Crucible.UI.KitButton.Create(window.Panel,"Rename","",Rename,new Vector2(415f,-495f),new Vector2(200f,42f));
close=global::ZalraRia.Cyribex.Crucible.UI.KitButton.Create(window.Panel,"Close",Text("book_close"),delegate{window?.Close();},new Vector2(630f,-495f),new Vector2(200f,42f));
window.Focusable(previous,0,PageSize);window.Focusable(next,1,PageSize);
window.Focusable(rename,2,PageSize);window.Focusable(close,3,PageSize);
}
// Recording the context here stops the next Tick from clearing the window that was just opened.
actor=Player.m_localPlayer;network=ZNet.instance;generation=CyribexPlugin.Session.Generation;
Scan();Draw();window.Open();
}
private static void Scan()
{
animals.Clear();
foreach(Character character in Character.GetAllCharacters())
{
if(character==null||character.IsPlayer())continue;
Tameable tameable=Herd.TameableOf(character);
// Valid also keeps the list to animals within BookRange.
if(tameable!=null&&Valid(tameable))animals.Add(tameable);
}
// Sorts nearest first by squared distance to actor, which Tick or Open has already set.
animals.Sort(delegate(Tameable a,Tameable b)
{return(a.transform.position-actor.transform.position).sqrMagnitude
.CompareTo((b.transform.position-actor.transform.position).sqrMagnitude);});
// If the previous selection is gone, it falls back to the nearest animal, or to None when the list
// is empty.
if(Selection()==null)selected=animals.Count>0?animals[0].m_nview.GetZDO().m_uid:ZDOID.None;
}
private static string State(Tameable animal)
{
string text=Text(animal.IsHungry()?"book_hungry":"book_fed");
Procreation procreation=animal.GetComponent<Procreation>();
return procreation!=null&&procreation.IsPregnant()?text+" · "+Text("book_pregnant"):text;
}
private static string Variant(Tameable animal)
{
VisEquipment visual=animal.GetComponent<VisEquipment>();
// The cosmetic variant is the VisEquipment model index.
return visual==null?Text("lore_unknown"):visual.GetModelIndex().ToString();
}
private static void Draw()
{
if(window==null)return;
// With 17 animals the last page is (17-1)/8 = 2. With none, the page stays 0.
page=Mathf.Clamp(page,0,Math.Max(0,(animals.Count-1)/PageSize));
title.text=Text("book_title");
// The page total is a ceiling: 17 animals give (17+7)/8 = 3. An empty list still reports one page.
count.text=ShepherdLocalization.Format("book_count",animals.Count,ShepherdSettings.BookRange.Value,
page+1,Math.Max(1,(animals.Count+PageSize-1)/PageSize));
for(int i=0;i<buttons.Count;i++)
{
// Buttons past the end of the list are hidden, so a last page of 1 animal shows one button.
int index=page*PageSize+i;
buttons[i].gameObject.SetActive(index<animals.Count);
if(index<animals.Count)
{
Tameable animal=animals[index];
string label=LoreText.Literal(animal.GetHoverName())+" · "+Local(animal.m_character.m_name)+"\n"+
ShepherdLocalization.Format("book_summary",Math.Max(0,animal.m_character.GetLevel()-1),
Variant(animal),State(animal));
GameButtons.Caption(buttons[i].gameObject,label);
KitTooltip.Set(buttons[i].gameObject,Local(animal.m_character.m_name),
Text("book_help_animal")+"\n"+State(animal));
}
}
bool hasAnimals=animals.Count>0;
if(empty!=null)empty.Words(Text("book_empty_title"),Text("book_empty_hint"));
empty?.Show(!hasAnimals);
if(sheet!=null)sheet.Area.gameObject.SetActive(hasAnimals);
rename.gameObject.SetActive(hasAnimals);
previous.interactable=page>0;
// Next is enabled while a later page has entries. With 17 animals on page 1, 16 < 17 enables it.
next.interactable=(page+1)*PageSize<animals.Count;
GameButtons.Caption(previous.gameObject,Text("book_previous"));
GameButtons.Caption(next.gameObject,Text("book_next"));
GameButtons.Caption(rename.gameObject,Text("book_rename"));
GameButtons.Caption(close.gameObject,Text("book_close"));
KitTooltip.Set(previous.gameObject,Text("book_previous"),Text("book_help_previous"));
KitTooltip.Set(next.gameObject,Text("book_next"),Text("book_help_next"));
KitTooltip.Set(close.gameObject,Text("book_close"),Text("book_help_close"));
KitTooltip.Set(rename.gameObject,Text("book_rename"),Text("book_rename_reach"));
sheet?.Invalidate();
}
private static void Select(int index)
{
// The list can be up to a second old, so the clicked entry is validated again before it is
// selected.
int actual=page*PageSize+index;
if(!Active||actual<0||actual>=animals.Count||!Valid(animals[actual]))return;
selected=animals[actual].m_nview.GetZDO().m_uid;sheet?.Invalidate();
}
private static bool CanRename(Tameable animal)
{
// Rename needs the animal within 5 m, which is tighter than the listing range.
return Active&&animal!=null&&Valid(animal)&&Vector3.Distance(animal.transform.position,Player.m_localPlayer.transform.position)<=5f;
}
private static void Rename()
{
Tameable animal=Selection();
if(!CanRename(animal)||CyribexInput.Typing||Menu.IsVisible())return;
animal.Interact(Player.m_localPlayer,false,true);
}
private static void Fill(KitSheet target)
{
Tameable animal=Selection();
// With no valid selection, the sheet shows a single empty-state line.
if(animal==null){target.Add(Text("book_empty"),"");return;}
target.Section(LoreText.Literal(animal.GetHoverName()));
target.Add(Text("book_species"),Local(animal.m_character.m_name));
target.Add(Text("book_stars"),Math.Max(0,animal.m_character.GetLevel()-1).ToString());
target.Add(Text("book_variant"),Variant(animal));
target.Add(Text("book_state"),State(animal));
// Trait labels from Wildblood, when it is installed.
string traits=WildbloodLabels(animal);
if(traits.Length>0)target.Add(Text("book_traits"),traits);
// A null record means the animal has no stored lineage, shown as one unknown line.
LineageRecord lineage=BreedingStore.ReadLineage(new ZdoKeyStore(animal.m_nview.GetZDO()));
if(lineage==null)target.Add(Text("book_lineage"),Text("lore_unknown"));
else
{
target.Section(Text("book_lineage"));
target.Add(Text("book_generation"),lineage.Generation.ToString());
// A born day of 0 or less is shown as unknown.
target.Add(Text("book_born"),lineage.BornDay>0?lineage.BornDay.ToString():Text("lore_unknown"));
target.Add(Text("book_breeder"),lineage.Breeder.Length>0?LoreText.Literal(lineage.Breeder):Text("lore_unknown"));
Parent(target,"book_mother",lineage.MotherToken,lineage.MotherName);
Parent(target,"book_sire",lineage.SireToken,lineage.SireName);
}
}
// Asks the single Wildblood provider of the creature trait-labels capability for the animal's
// labels. Markup and line breaks are neutralised and the text is clipped; when the provider is
// absent, returns nothing or throws, the lines are simply omitted.
private static string WildbloodLabels(Tameable animal)
{
try
{
CapabilityRegistry registry=CyribexPlugin.Services.Capabilities;IReadOnlyList<CapabilityMetadata> providers=registry.Providers("cyribex.creatures.trait_labels");Func<object,string> ask;
if(providers.Count!=1||providers[0].Owner!="com.cyribex.wildblood"||
!registry.TryResolve("cyribex.creatures.trait_labels",new Version(1,0),out ask)||ask==null)return "";
string text=ask(animal.m_character)??"";
text=text.Replace('<','\u2039').Replace('>','\u203a').Replace('\n',' ').Replace('\r',' ');
return text.Length<=1024?text:text.Substring(0,1024);
}catch{return "";}
}

/// <summary>
/// Adds the parent's name, then looks for a loaded character whose instance string matches the
/// stored token.
/// </summary>
private static void Parent(KitSheet target,string key,string token,string name)
{
target.Add(Text(key),name.Length>0?Local(name):Text("lore_unknown"));
if(token.Length==0)return;Character[] matches=
Character.GetAllCharacters().Where(delegate(Character character)
{return character!=null&&character.m_nview!=null&&character.m_nview.IsValid()&&character.m_nview.GetZDO().GetString("shepherd.instance","")==token;}).Take(2).ToArray();
if(matches.Length!=1)return;
// A unique live parent lets the sheet show its own parents as grandparents.
// These reads never create ZDOs or change lineage.
LineageRecord lineage=BreedingStore.ReadLineage(new ZdoKeyStore(matches[0].m_nview.GetZDO()));
if(lineage!=null&&(lineage.MotherName.Length>0||lineage.SireName.Length>0))
target.Add(Text("book_grandparents"),Local(lineage.MotherName)+" / "+Local(lineage.SireName));
}
/// <summary>
/// Clear leaves the menu entry in place so it survives context changes; only Shutdown disposes it.
/// </summary>
internal static void Shutdown(){menuEntry?.Dispose();menuEntry=null;Clear();}
internal static void Clear()
{
// Deselects any focused control inside the panel before the window is destroyed.
EventSystem events=EventSystem.current;if(events!=null&&events.currentSelectedGameObject!=null&&
window?.Panel!=null&&events.currentSelectedGameObject.transform.IsChildOf(window.Panel))events.SetSelectedGameObject(null);
window?.Close();window?.Destroy();window=null;sheet=null;empty=null;count=null;title=null;close=null;rename=null;next=null;previous=null;
// Resetting refresh and language makes the next open rescan and redraw straight away.
buttons.Clear();animals.Clear();selected=ZDOID.None;actor=null;network=null;generation=-1;page=0;refresh=0;language="";
}
}}
