// Stands in for SmilEMDS.Engine, the EMDS wrapper over BayesFusion's SMILE Bayesian-network library.
// It reads the network of a GeNIe/SMILE .xdsl file (cpt nodes: states, parents, probabilities), takes
// evidence from a data row (a value equal to a state id of the node of that name) and gives every
// node's posterior probabilities by exact enumeration of the joint distribution.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace SmilEMDS
{
    public class Engine
    {
        private readonly List<Node> _nodes = new List<Node>();

        public Engine(string fileName)
        {
            var document = XDocument.Load(fileName);
            foreach (var cpt in document.Descendants().Where(e => e.Name.LocalName == "cpt"))
            {
                var parents = cpt.Elements().FirstOrDefault(e => e.Name.LocalName == "parents")?.Value
                    .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
                var probabilities = cpt.Elements().First(e => e.Name.LocalName == "probabilities").Value
                    .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                _nodes.Add(new Node
                {
                    Id = (string)cpt.Attribute("id"),
                    States = cpt.Elements().Where(e => e.Name.LocalName == "state").Select(e => (string)e.Attribute("id")).ToList(),
                    Parents = parents.ToList(),
                    Probabilities = probabilities
                });
            }
        }

        public List<Parameter> RetrieveModelParameters(Guid taskId)
        {
            return _nodes.Select(n => new Parameter
            {
                modelDataLinkName = n.Id,
                modelDataLinkType = "String"
            }).ToList();
        }

        /// <summary>Posterior of every node given the evidence in the row: columns Node, Outcome, Probability.</summary>
        public DataTable ExecuteAgainstDataRow(Guid taskId, Dictionary<string, string> row)
        {
            var evidence = new Dictionary<string, int>();
            foreach (var node in _nodes)
                if (row.TryGetValue(node.Id, out var value) && node.States.Contains(value))
                    evidence[node.Id] = node.States.IndexOf(value);

            var byId = _nodes.ToDictionary(n => n.Id);
            var marginals = _nodes.ToDictionary(n => n.Id, n => new double[n.States.Count]);
            var assignment = new Dictionary<string, int>();
            double total = 0;
            Enumerate(0, 1.0);

            void Enumerate(int index, double weight)
            {
                if (weight == 0) return;
                if (index == _nodes.Count)
                {
                    total += weight;
                    foreach (var pair in assignment) marginals[pair.Key][pair.Value] += weight;
                    return;
                }
                var node = _nodes[index];
                var states = evidence.TryGetValue(node.Id, out var fixedState) ? new[] { fixedState } : Enumerable.Range(0, node.States.Count).ToArray();
                foreach (var state in states)
                {
                    assignment[node.Id] = state;
                    Enumerate(index + 1, weight * node.Probability(state, assignment, byId));
                }
                assignment.Remove(node.Id);
            }

            if (total == 0) throw new InvalidOperationException("The evidence has probability zero in this network.");
            var results = new DataTable();
            results.Columns.Add("Node", typeof(string));
            results.Columns.Add("Outcome", typeof(string));
            results.Columns.Add("Probability", typeof(double));
            foreach (var node in _nodes)
                for (int s = 0; s < node.States.Count; s++)
                    results.Rows.Add(node.Id, node.States[s], marginals[node.Id][s] / total);
            return results;
        }

        private class Node
        {
            public string Id;
            public List<string> States;
            public List<string> Parents;
            public double[] Probabilities;

            // SMILE lists the probabilities with the last parent varying fastest and the node's own state fastest of all.
            public double Probability(int state, Dictionary<string, int> assignment, Dictionary<string, Node> nodes)
            {
                int offset = 0;
                foreach (var parent in Parents)
                    offset = offset * nodes[parent].States.Count + assignment[parent];
                return Probabilities[offset * States.Count + state];
            }
        }
    }

    public class Parameter
    {
        public string modelDataLinkName { get; set; }

        public string modelDataLinkType { get; set; }
    }
}
