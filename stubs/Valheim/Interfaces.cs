// Stand-in of the game Valheim: the small interfaces objects implement (Hoverable, Interactable,
// IMonoUpdater, IUpdateAI).
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IMonoUpdater
{
    void CustomFixedUpdate(float fixedDeltaTime);
    void CustomUpdate(float deltaTime, float time);
}

public interface IUpdateAI
{
    bool UpdateAI(float deltaTime);
}
