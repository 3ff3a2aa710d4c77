// Stand-in of the game Valheim: MonoUpdatersExtra (batch update helpers) and MonoUpdaters, the one
// object that runs every creature brain and every custom updater once per physics step.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class MonoUpdatersExtra
{
    /// <summary>Copies the source list into the container, then runs UpdateAI on each entry.</summary>
    public static void UpdateAI(this List<IUpdateAI> container, List<IUpdateAI> source, string profileScope, float deltaTime)
    {
        container.Clear();
        container.AddRange(source);
        foreach (IUpdateAI ai in container)
            if (ai is UnityEngine.Object o ? o : ai != null) ai.UpdateAI(deltaTime);
        container.Clear();
    }

    public static void CustomFixedUpdate(this List<IMonoUpdater> container, List<IMonoUpdater> source, string profileScope, float deltaTime)
    {
        container.Clear();
        container.AddRange(source);
        foreach (IMonoUpdater u in container)
            if (u is UnityEngine.Object o ? o : u != null) u.CustomFixedUpdate(deltaTime);
        container.Clear();
    }

    public static void CustomUpdate(this List<IMonoUpdater> container, List<IMonoUpdater> source, string profileScope, float deltaTime, float time)
    {
        container.Clear();
        container.AddRange(source);
        foreach (IMonoUpdater u in container)
            if (u is UnityEngine.Object o ? o : u != null) u.CustomUpdate(deltaTime, time);
        container.Clear();
    }
}

public class MonoUpdaters : MonoBehaviour
{
    private static MonoUpdaters s_instance;
    private readonly List<IUpdateAI> m_updateAIs = new List<IUpdateAI>();
    private readonly List<IMonoUpdater> m_update = new List<IMonoUpdater>();

    /// <summary>Creates the updater object the first time a creature brain wakes up.</summary>
    public static void Ensure()
    {
        if (s_instance) return;
        GameObject go = new GameObject("_MonoUpdaters");
        UnityEngine.Object.DontDestroyOnLoad(go);
        s_instance = go.AddComponent<MonoUpdaters>();
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_update.CustomFixedUpdate(Fish.Instances, "MonoUpdaters.FixedUpdate.Fish", dt);
        m_updateAIs.UpdateAI(BaseAI.Instances, "MonoUpdaters.FixedUpdate.BaseAI", dt);
    }

    private void Update()
    {
        m_update.CustomUpdate(Fish.Instances, "MonoUpdaters.Update.Fish", Time.deltaTime, Time.time);
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}
