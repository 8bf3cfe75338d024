// Stands in for the packet factory of a Coversant.SoapBox.Core.Session (Session.MessageFactory) in
// the Coversant SoapBox XMPP library: turns a received stanza into the most specific packet class
// whose MatchesXML accepts it, walking a tree of classes from the built-in ones down to those
// registered under them.
using System;
using System.Collections.Generic;
using System.Xml;
using Coversant.SoapBox.Base;
using Coversant.SoapBox.Core.IQ;
using Coversant.SoapBox.Core.Message;
using Coversant.SoapBox.Core.Presence;

namespace Coversant.SoapBox.Core
{
    public class PacketFactory
    {
        private sealed class Node
        {
            public Type Type;
            public Packet Prototype;
            public readonly List<Node> Children = new List<Node>();
        }

        private readonly object _sync = new object();
        private readonly Dictionary<Type, Node> _nodes = new Dictionary<Type, Node>();
        private readonly List<Node> _roots = new List<Node>();

        internal PacketFactory()
        {
            // Tried in this order; a presence without a type is an AvailableRequest.
            var builtIn = new Packet[]
            {
                new GenericIQGetPacket(), new GenericIQSetPacket(), new IQResultResponse(), new IQErrorResponse(),
                new MessageErrorPacket(), new ChatMessagePacket(), new NormalMessagePacket(),
                new AvailableRequest(), new PresencePacket()
            };
            foreach (var prototype in builtIn)
                _roots.Add(NodeOf(prototype.GetType(), prototype));
        }

        /// <summary>
        /// Matches the stanza against the given packet and the classes registered under its class.
        /// Returns a new packet of the most specific match, filled from the stanza, or null when
        /// the given packet does not match. The given packet itself is left as it is.
        /// </summary>
        public Packet MatchToXML(XmlDocument xml, ref Packet packet)
        {
            lock (_sync)
            {
                return Create(Match(NodeOf(packet.GetType(), packet), xml), xml);
            }
        }

        internal void Register(Type type, Type parent)
        {
            lock (_sync)
            {
                var node = NodeOf(type, null);
                var parentNode = NodeOf(parent, null);
                if (!parentNode.Children.Contains(node))
                    parentNode.Children.Add(node);
            }
        }

        /// <summary>
        /// A received stanza as a packet, or null when no class matches it.
        /// </summary>
        internal Packet Build(XmlDocument xml)
        {
            lock (_sync)
            {
                foreach (var root in _roots)
                {
                    var node = Match(root, xml);
                    if (node != null)
                        return Create(node, xml);
                }
                return null;
            }
        }

        private Node NodeOf(Type type, Packet prototype)
        {
            Node node;
            if (!_nodes.TryGetValue(type, out node))
                _nodes[type] = node = new Node { Type = type, Prototype = prototype };
            return node;
        }

        private static Node Match(Node node, XmlDocument xml)
        {
            if (node.Prototype == null)
                node.Prototype = (Packet)Activator.CreateInstance(node.Type, true);
            bool matches;
            try
            {
                matches = node.Prototype.MatchesXML(xml);
            }
            catch (Exception)
            {
                // A class that cannot judge the stanza does not take it.
                matches = false;
            }
            if (!matches)
                return null;
            foreach (var child in node.Children)
            {
                var match = Match(child, xml);
                if (match != null)
                    return match;
            }
            return node;
        }

        private static Packet Create(Node node, XmlDocument xml)
        {
            if (node == null)
                return null;
            var packet = node.Prototype.CreateInstance();
            packet.SetProperties(xml);
            return packet;
        }
    }
}
