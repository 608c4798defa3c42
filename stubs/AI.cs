/*
 * STAND-IN for the game's group AI bookkeeping: a map's agent groups, each with a faction, its
 * members and one objective. The stand-in only records them; no agent acts on an objective.
 */
using System.Collections.Generic;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace Ascent.AI
{
    public sealed class AgentGroupManager
    {
        private readonly List<AgentGroup> groups = new List<AgentGroup>();

        public IReadOnlyList<AgentGroup> Groups => groups;

        public AgentGroup CreateGroup(FactionDec faction)
        {
            var group = new AgentGroup(faction);
            groups.Add(group);
            return group;
        }
    }

    public sealed class AgentGroup
    {
        private readonly List<Agent> members = new List<Agent>();

        public AgentGroup(FactionDec faction) { Faction = faction; }

        public FactionDec Faction { get; }
        public Objective Objective { get; set; }
        public IReadOnlyList<Agent> Members => members;

        public void AssignAgent(Agent agent)
        {
            agent.Group = this;
            members.Add(agent);
        }
    }

    public abstract class Objective { }

    public sealed class Objective_GuardArea : Objective
    {
        public AabbI Bounds { get; set; }
    }
}
