// Stand-in for the game's central updater (MonoUpdaters) and its update loops (MonoUpdatersExtra):
// components registered as IMonoUpdater get their custom updates from here, under a profile scope.
using System.Collections.Generic;
using UnityEngine;

public partial interface IMonoUpdater
{
    void CustomUpdate(float deltaTime, float time);
    void CustomFixedUpdate(float deltaTime);
    void CustomLateUpdate(float deltaTime);
}

public partial class MonoUpdaters : MonoBehaviour
{
    public static readonly List<IMonoUpdater> s_updaters = new List<IMonoUpdater>();
    public static readonly List<IMonoUpdater> s_ai = new List<IMonoUpdater>();

    public void Update()
    {
        MonoUpdatersExtra.CustomUpdate(s_updaters, "MonoUpdaters.CustomUpdate", Time.deltaTime, Time.time);
        MonoUpdatersExtra.UpdateAI(s_ai, "MonoUpdaters.UpdateAI", Time.deltaTime);
    }

    public void FixedUpdate() => MonoUpdatersExtra.CustomFixedUpdate(s_updaters, "MonoUpdaters.CustomFixedUpdate", Time.fixedDeltaTime);

    public void LateUpdate() => MonoUpdatersExtra.CustomLateUpdate(s_updaters, "MonoUpdaters.CustomLateUpdate", Time.deltaTime);
}

public static partial class MonoUpdatersExtra
{
    public static void CustomUpdate(List<IMonoUpdater> container, string profileScope, float deltaTime, float time)
    {
        foreach (IMonoUpdater u in container.ToArray()) u.CustomUpdate(deltaTime, time);
    }

    public static void CustomFixedUpdate(List<IMonoUpdater> container, string profileScope, float deltaTime)
    {
        foreach (IMonoUpdater u in container.ToArray()) u.CustomFixedUpdate(deltaTime);
    }

    public static void CustomLateUpdate(List<IMonoUpdater> container, string profileScope, float deltaTime)
    {
        foreach (IMonoUpdater u in container.ToArray()) u.CustomLateUpdate(deltaTime);
    }

    /// <summary>The AI pass: monsters' brains get the regular update.</summary>
    public static void UpdateAI(List<IMonoUpdater> container, string profileScope, float deltaTime)
    {
        foreach (IMonoUpdater u in container.ToArray()) u.CustomUpdate(deltaTime, Time.time);
    }
}
