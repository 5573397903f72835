using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Evritra.TELREVEX.CustomerFeedback.Manager
{
    /// <summary>
    /// A list of Consumers that are able to receive feedback data.
    /// </summary>
    public class Consumers
    {
        /// <summary>
        /// The name of the consumer to find.
        /// </summary>
        /// <param name="consumerName">Class name for IConsumer</param>
        /// <returns></returns>
        public ICustomerFeedbackConsumer this[string consumerName]
        {
            // The dictionary key is the exact string passed in, so names that differ only in case
            // are loaded and cached separately.
            get
            {
                if (string.IsNullOrEmpty(consumerName))
                {
                    throw new ArgumentNullException("consumerName", "Value cannot be null or an empty string");
                }

                ICustomerFeedbackConsumer consumer = null;

                // A name that fails to load is still cached as null, so later lookups return null
                // without retrying the load.
                if (null != m_consumers)
                {
                    if (!m_consumers.TryGetValue(consumerName, out consumer))
                    {
                        // The indexer assignment also stores a null result, which is what stops
                        // repeated load attempts for a bad name.
                        consumer = m_consumers[consumerName] = LoadFeedbackConsumerAssembly(consumerName);
                    }
                }

                return consumer;
            }
        }

        /// <summary>
        /// Dynamically load a consumer assembly component.
        /// By convention, the assenbly's name is also the name if its 
        /// implementation class.
        /// </summary>
        /// <param name="assemblyName">The name of a DLL file without the .DLL extension</param>
        /// <returns>The ICustomerFeedbackConsumer instance that is implemented by the</returns>
        private static ICustomerFeedbackConsumer LoadFeedbackConsumerAssembly(string assemblyName)
        {
            // This is logged before the argument check, so an empty name still leaves a log line.
            Log.writeInformation("Entered LoadFeedbackConsumerAssembly with assemblyName = "
                + assemblyName, "LoadFeedbackConsumerAssembly");

            if (string.IsNullOrEmpty(assemblyName))
            {
                throw new ArgumentNullException("assemblyName", "Value cannot be null or an empty string");
            }

            ICustomerFeedbackConsumer consumer = null;

            // Load and create failures are logged and swallowed here, so callers only ever see a
            // null consumer and never an exception.
            try
            {
                // convert fullName to assembly name parameters
                AssemblyName assemblyParameters = new AssemblyName()
                {
                    Name = assemblyName
                };

                // load assembly
                Assembly assembly = System.Reflection.Assembly.Load(assemblyParameters);

                Log.writeInformation("assembly = " + assembly.FullName, "LoadFeedbackConsumerAssembly");

                // parse class name
                string className = ParseClassName(assemblyName);

                Log.writeInformation("ClassName = " + className, "LoadFeedbackConsumerAssembly");

                // ParseClassName returns the text after the last dot, so "A.B.Foo" gives "Foo" and
                // the type looked up is "A.B.Foo.Foo".
                if (!string.IsNullOrEmpty(className))
                {
                    // By convention, we use the assemblyName as the class name.
                    // So, we create a combined name to look for.
                    string typeName = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.{1}", assemblyName, className);

                    Log.writeInformation("typeName = " + typeName, "LoadFeedbackConsumerAssembly");

                    // The lookup ignores case, and a type that exists but does not implement
                    // ICustomerFeedbackConsumer yields null rather than an exception.
                    consumer = assembly.CreateInstance(typeName, true) as ICustomerFeedbackConsumer;

                    if (null != consumer)
                    {
                        Log.writeInformation("consumer = " + consumer.ToString(), "LoadFeedbackConsumerAssembly");
                    }
                    else
                    {
                        Log.writeInformation("consumer = null", "LoadFeedbackConsumerAssembly");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.writeException("Exception occurred while attempting to create an instance of ICustomerFeedbackConsumer from assembly named " + assemblyName,
                    Log.methodName(), ex);
            }

            return consumer;
        }

        /// <summary>
        /// Search a filename and return the 
        /// that is after the last found backslash
        /// </summary>
        /// <param name="filename">A string that contains dots and may contain delimeters</param>
        /// <returns></returns>
        private static string ParseClassName(string filename)
        {
            string result = null;

            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentNullException("filename", "Value cannot be null or an empty string");
            }

            // A name with no dots returns the whole name, and a trailing dot returns an empty
            // string, which the caller treats as no class.
            string[] split = filename.Split(new char[] { '.' });

            result = split[split.Length - 1];

            return result;
        }

        private Dictionary<string, ICustomerFeedbackConsumer> m_consumers = new Dictionary<string, ICustomerFeedbackConsumer>();
    }
}
