/*
 * Checks sword evolution from two sides. A sword raised through grades 0, 8 and 16 must take three
 * distinct forms and names, and the evolution and runeblade preview scenes must answer their keys
 * and on-screen buttons. A further test fills presentation slot arrays with a null first entry, as
 * an empty inspector slot leaves them, and samples them, checking that the real parts still land
 * where expected.
 */
using System.Linq;
using ForgeTax.Host;
using ForgeTax.Standalone;
using UnityEngine;
using Xunit;

public class EvolutionTests
{
    [Fact]
    public void A_sword_rising_through_the_grades_changes_form_and_name()
    {
        var room = Play.Forge();
        var ids = new System.Collections.Generic.List<int>(); var names = new System.Collections.Generic.List<string>();
        // The room's sword prefab, sound and balance feed the sword's Initialize, so the sword
        // evolves under the same settings as one in play.
        var sword = Object.Instantiate(room.swordPrefab); sword.Initialize(99, room.sound, room.balance);
        foreach (var grade in new[] { 0, 8, 16 })
        {
            // Each grade is set directly on the sword, and two frames run before its appearance id
            // and display name are read.
            sword.grade = grade; Play.Do("frames 2");
            ids.Add(sword.Evolution.AppearanceId); names.Add(sword.DisplayName);
        }
        Assert.Equal(3, ids.Distinct().Count());
        Assert.Equal(3, names.Distinct().Count());
        // The top form's name must be the localized text keyed by its appearance id, as
        // sword.<id>.name.
        Assert.Equal(ForgeLocalization.T("sword." + ids[2] + ".name"), names[2]);
        // Three distinct forms mean two changes of form, and the count expects exactly 2, so the
        // starting form is not counted.
        Assert.Equal(2, sword.Evolution.EvolutionCount);
    }

    [Fact]
    public void The_evolution_preview_selects_awakens_and_toggles_through_its_own_controls()
    {
        TestSetup.FreshSave(); Program.Start("evolution-preview");
        var preview = Object.FindFirstObjectByType<EvolutionPreview>();
        Play.Do("press RightArrow");
        // RightArrow moves the selection from entry 0 to entry 1.
        Assert.Equal(1, preview.selected);
        Assert.Contains(preview.catalogue.entries[1].displayName, Play.Screen);
        Play.Do("press Space");
        Assert.Equal(1, preview.Current.GetComponent<EvolutionRig>().AwakeningCount);
        Play.Do("press R");
        Assert.False(preview.autoRotate);
        // Screen coordinates of this preview's FX button, so moving that button in the layout
        // breaks this tap.
        Play.Do("tap 200 1027"); // FX
        Assert.False(preview.effects);
        Assert.Contains("FX 꺼짐", Play.Screen);
        Play.Do("tap 170 948"); // the 성채검 family
        Assert.Equal(1, preview.catalogue.entries[preview.selected].family);
    }

    [Fact]
    public void Presentations_move_their_parts_around_an_empty_inspector_slot()
    {
        // The object stays inactive while the component is added and its slots filled, so Unity's
        // wake-up calls run only once the slots are set.
        var citadel = new GameObject("Citadel"); citadel.SetActive(false);
        var rock = new GameObject("Rock").transform; rock.localPosition = Vector3.right;
        var towers = citadel.AddComponent<CitadelPresentation>();
        (towers.surfaces, towers.pendants, towers.rocks) = (new Renderer[0], new Transform[] { null }, new[] { null, rock });
        citadel.SetActive(true); towers.Sample(0);
        Assert.Equal(1f, rock.localPosition.x);
        var shard = new GameObject("Shard").transform; shard.localPosition = Vector3.right;
        var sea = new GameObject("Seafood").AddComponent<ForgeTax.Seafood.SeafoodPresentation>();
        (sea.surfaces, sea.tassels, sea.fragments) = (new Renderer[0], new Transform[] { null }, new[] { null, shard });
        sea.Sample(0);
        // The seafood shard only has to stay within 0.9 to 1.1 at time 0, while the citadel rock
        // above must sit exactly at x = 1.
        Assert.InRange(shard.localPosition.x, .9f, 1.1f);
    }

    [Fact]
    public void The_runeblade_preview_steps_stages_and_awakens()
    {
        TestSetup.FreshSave(); Program.Start("runeblade-preview");
        var preview = Object.FindFirstObjectByType<RunebladePreview>();
        Play.Do("press RightArrow");
        Assert.Equal(1, preview.selected);
        // The count is read before Space because the selected stage may already carry awakenings.
        int awakened = preview.Current.AwakeningCount;
        Play.Do("press Space");
        Assert.Equal(awakened + 1, preview.Current.AwakeningCount);
        // The FX button sits lower here than in the evolution preview (1035 against 1027).
        Play.Do("tap 200 1035"); // FX
        Assert.Contains("FX 꺼짐", Play.Screen);
    }
}
