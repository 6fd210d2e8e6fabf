// Stand-in for Excel-DNA (the package ExcelDna.Integration) and for Excel, the host that loads the add-in.
// It holds only the members that the add-in uses; XlCall.RTD does Excel's part of the RTD worksheet function.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ExcelDna.Integration.Rtd;

namespace ExcelDna.Integration
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string Description { get; set; }
        public bool IsVolatile { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class ExcelArgumentAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public static class XlCall
    {
        #region Private Fields

        // started servers by ProgId: one whose ServerStart failed is not started again, and its cells show #N/A
        private static readonly Dictionary<string, ExcelRtdServer> servers = new Dictionary<string, ExcelRtdServer>();
        private static readonly HashSet<ExcelRtdServer> failed = new HashSet<ExcelRtdServer>();
        /// <summary>
        /// Topics stay here for the whole process because DisconnectData is never called, whereas
        /// Excel calls it once no cell refers to the topic.
        /// </summary>
        private static readonly Dictionary<string, Topic> topics = new Dictionary<string, Topic>();

        #endregion

        #region RTD

        /// <summary>
        /// Starts the server of the ProgId on its first call, connects each new topic list once, and returns its latest value.
        /// </summary>
        public static object RTD(string progId, string server, params string[] topicInfo)
        {
            if (!servers.TryGetValue(progId, out var rtdServer))
            {
                // the add-in's assemblies are those built against this library
                var type = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => a.GetReferencedAssemblies().Any(n => n.Name == typeof(XlCall).Assembly.GetName().Name))
                    .SelectMany(a => a.GetTypes())
                    .First(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
                servers[progId] = rtdServer = (ExcelRtdServer)Activator.CreateInstance(type);
                if (!rtdServer.ServerStart())
                    failed.Add(rtdServer);
            }
            if (failed.Contains(rtdServer))
                return null;

            var key = progId + "\n" + string.Join("\n", topicInfo);
            if (!topics.TryGetValue(key, out var topic))
            {
                // Excel numbers the topics from 0 in the order it first meets them
                topics[key] = topic = new Topic(topics.Count);
                var newValues = true;
                topic.UpdateValue(rtdServer.ConnectData(topic, topicInfo.ToList(), ref newValues));
            }
            return topic.Value;
        }

        #endregion
    }
}

namespace ExcelDna.Integration.Rtd
{
    public abstract class ExcelRtdServer
    {
        protected internal abstract bool ServerStart();
        protected internal abstract object ConnectData(Topic topic, IList<string> topicInfo, ref bool newValues);
        protected internal abstract void DisconnectData(Topic topic);
    }

    public class Topic
    {
        internal Topic(int topicId)
        {
            TopicId = topicId;
        }

        public int TopicId { get; }

        internal object Value { get; private set; }

        /// <summary>
        /// The server sets the topic's new value here; Excel reads it at its next recalculation.
        /// </summary>
        public void UpdateValue(object value)
        {
            Value = value;
        }
    }
}
