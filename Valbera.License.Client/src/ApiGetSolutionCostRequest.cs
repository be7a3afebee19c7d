using System;
using System.Text.Json.Serialization;

namespace Valbera.License.Client
{
    /// <summary>
    /// Dry-run rating of a solution: one Solution per skill, with the jobs it runs and its manifest tree
    /// (sequence children and fallback).
    /// </summary>
    public class ApiGetSolutionCostRequest : IHasClientIdentity
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Surface { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Channel { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Agent { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string AgentSource { get; set; }

        public Guid ActivationId { get; set; }
        public Solution[] Solutions { get; set; }

        public class Solution
        {
            public Job[] Jobs { get; set; }
            public Manifest Manifest { get; set; }
        }

        public class Job
        {
            public string FromFileTypeIds { get; set; }
            /// <summary>Min and max; null where unknown.</summary>
            public int?[] FileCountRange { get; set; }
            /// <summary>Min and max; null where unknown.</summary>
            public double?[] FileSizeInMbRange { get; set; }
            public long? Units { get; set; }
        }

        public class Manifest
        {
            public string SkillId { get; set; }
            public double Multiplier { get; set; } = 1;
            public string Cardinality { get; set; }
            public string[] Produces { get; set; }
            public Manifest[] Sequence { get; set; }
            public Manifest Fallback { get; set; }
        }
    }
}
