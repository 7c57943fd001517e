using System.Collections.Generic;
using System.Linq;
using RimWorldRemoteStoryteller.Models;

namespace RimWorldRemoteStoryteller.Helpers;

/// <summary>
/// Indexes the fireable incidents of every tracker by id and reports changes of their can-fire state.
/// </summary>
public class IncidentTracker
{
    private Dictionary<string, FireableIncidentInfo> _incidents = new();

    public void Reload()
    {
        var incidents = new Dictionary<string, FireableIncidentInfo>();
        foreach (var incident in RemoteStorytellerMod.Instance.CurrentStoryteller.GetAllTrackers().SelectMany(t => t.AllIncidents))
        {
            incidents[incident.Id] = incident;
        }
        _incidents = incidents;
    }

    public bool TryGetIncident(string id, out FireableIncidentInfo incident)
    {
        return _incidents.TryGetValue(id, out incident);
    }

    /// <summary>
    /// The checks run on the background worker when that setting is on, else at once.
    /// </summary>
    public void Update()
    {
        var incidents = _incidents.Values.ToArray();
        if (RemoteStorytellerMod.Instance.EnableBackgroundThread)
        {
            BackgroundWorker.Enqueue(() => CheckCanFire(incidents));
        }
        else
        {
            CheckCanFire(incidents);
        }
    }

    /// <summary>
    /// Uses the parameters that the incident is fired with remotely.
    /// </summary>
    private static void CheckCanFire(IEnumerable<FireableIncidentInfo> incidents)
    {
        foreach (var incident in incidents)
        {
            var parms = incident.Comp.Comp.GenerateParms(incident.IncidentDef.category, incident.Target);
            var canFire = incident.IncidentDef.Worker.CanFireNow(parms);
            if (canFire == incident.CanFire)
                continue;

            incident.CanFire = canFire;
            GameStateManager.OnFireableIncidentChanged(incident);
        }
    }
}
