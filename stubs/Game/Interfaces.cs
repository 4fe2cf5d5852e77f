// Stand-in for the game's Hoverable and Interactable (what the parts call): what the crosshair
// shows over an object, and the use key on it.
public partial interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
