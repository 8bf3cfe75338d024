// Stands in for Coversant.SoapBox.Core.AsynchronousPacketAttribute and AssemblyPacketScanner of the
// Coversant SoapBox XMPP library: packet classes that mark themselves are put into a session's
// packet factory under their parent.
using System;
using System.Linq;
using System.Reflection;
using Coversant.SoapBox.Base;

namespace Coversant.SoapBox.Core
{
    /// <summary>
    /// Marks a packet class that the factory tries after its parent matched a stanza.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class AsynchronousPacketAttribute : Attribute
    {
        public AsynchronousPacketAttribute(Type parent)
        {
            Parent = parent;
        }

        internal Type Parent { get; private set; }
    }

    public static class AssemblyPacketScanner
    {
        /// <summary>
        /// Registers every packet class of the assembly that carries AsynchronousPacketAttribute.
        /// </summary>
        public static void BuildPriorityTrees(Assembly assembly, Session session)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types that cannot load here (e.g. UI types) are skipped; the packets still load.
                types = ex.Types.Where(t => t != null).ToArray();
            }

            foreach (var type in types)
            {
                try
                {
                    if (type.IsAbstract || !typeof(Packet).IsAssignableFrom(type))
                        continue;
                }
                catch (TypeLoadException)
                {
                    // GetTypes may still hand out a type whose fields cannot load (Mono).
                    continue;
                }
                var attribute = type.GetCustomAttribute<AsynchronousPacketAttribute>();
                if (attribute != null)
                    session.MessageFactory.Register(type, attribute.Parent);
            }
        }
    }
}
