/*
 * Exercises the viewer UI through key presses and clicks. Tab hides and restores all of MSSystem;
 * M and Escape open and close the menu along with its open button. Clicking a tab disables only
 * that tab, and a ButtonSyncronizer shows or hides its target as the button it follows changes.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class UiTests
{
    [Fact]
    public void TabHidesAndShowsTheViewerUi()
    {
        Viewer.StartSample();
        Viewer.Run("Tab");
        // GameObject.Find does not return inactive objects, so null here means MSSystem is hidden.
        Assert.Null(GameObject.Find("MSSystem"));
        Assert.Null(GameObject.Find("MSSystem/PageUp"));
        Viewer.Run("Tab");
        Assert.NotNull(GameObject.Find("MSSystem/PageUp"));
    }

    [Fact]
    public void MenuOpensAndClosesByKeysAndButtonsHidingItsOpenButton()
    {
        Viewer.StartSample();
        var menu = GameObject.Find("MSSystem/MenuController").GetComponent<UIController>().UIObject;
        var open = GameObject.Find("MSSystem/OpenMenu");
        Assert.False(menu.activeSelf);
        Viewer.Run("M");
        Assert.True(menu.activeSelf);
        // While the menu is open, its open button is hidden.
        Assert.False(open.activeSelf);
        Viewer.Run("Escape");
        Assert.False(menu.activeSelf);
        Assert.True(open.activeSelf);
        Viewer.Run("click MSSystem/OpenMenu");
        Assert.True(menu.activeSelf);
        Viewer.Run("click MSSystem/MenuPanel/CloseMenu");
        Assert.False(menu.activeSelf);
    }

    [Fact]
    public void ClickedTabIsDisabledAndTheOthersEnabled()
    {
        Viewer.StartSample();
        // Clicking TrunkTab after LeftLegTab enables LeftLegTab again.
        Viewer.Run("click MSSystem/LeftLegTab", "click MSSystem/TrunkTab");
        Assert.True(Viewer.Find<Button>("MSSystem/LeftLegTab").interactable);
        Assert.False(Viewer.Find<Button>("MSSystem/TrunkTab").interactable);
        Assert.True(Viewer.Find<Button>("MSSystem/RightLegTab").interactable);
    }

    [Fact]
    public void ButtonSyncronizerFollowsInteractableOrActive()
    {
        Viewer.StartSample();
        var sync = Viewer.Find<ButtonSyncronizer>("MSSystem/RecordingSync");
        var label = Viewer.Get<GameObject>(sync, "target_object");
        Assert.False(label.activeSelf);
        // The empty frame gives the synchronizer one frame to pick up the change.
        Viewer.Run("click MSSystem/start_record", "");
        Assert.True(label.activeSelf);
        Viewer.Run("click MSSystem/end_record");
        Assert.False(label.activeSelf);

        // After switching it to follow OpenMenu, the label stays hidden while OpenMenu shows and
        // appears once M hides that button.
        Scene.Serialize(sync, "listen_type", 0);
        Scene.Serialize(sync, "visualize_type", 1);
        Scene.Serialize(sync, "target_button", Viewer.Find<Button>("MSSystem/OpenMenu"));
        Viewer.Run("");
        Assert.False(label.activeSelf);
        Viewer.Run("M", "");
        Assert.True(label.activeSelf);

        // with no target object it shows and hides what it holds, and keeps following the button
        var held = new GameObject("Dot");
        // Dot is made a child of the synchronizer, so it is what gets toggled once target_object
        // is cleared.
        held.transform.SetParent(sync.transform, false);
        Scene.Serialize(sync, "target_object", null);
        Viewer.Run("Escape", "");
        Assert.False(held.activeInHierarchy);
        Viewer.Run("M", "");
        Assert.True(held.activeInHierarchy);
    }
}
