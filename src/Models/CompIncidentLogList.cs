using System.Collections.Generic;
using RimWorld;
using Verse;

namespace RimWorldRemoteStoryteller.Models;

/// <summary>
/// The recent firings of one comp, newest first. List is a field so that Scribe can take it by ref.
/// </summary>
public class CompIncidentLogList : IExposable
{
    public List<CompIncidentLogEntry> List = null!;

    public void ExposeData()
    {
        Scribe_Collections.Look(ref List, "list", LookMode.Deep);
    }
}

public class CompIncidentLogEntry : IExposable
{
    public IncidentDef Incident = null!;

    public int Ticks;

    public void ExposeData()
    {
        Scribe_Defs.Look(ref Incident, "incident");
        Scribe_Values.Look(ref Ticks, "ticks");
    }
}
