// Does the MARS host's part for one call: creates QUASATORPointBankService and calls an operation through
// IPointsBankImpl with an ImplementationDataObject, the way the framework would, then prints the result as JSON.
// Usage: mono QUASATOR.Example.exe <Operation> <request.json> [Name=Value ...]
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using Maritz.MMS.Entities.Core;
using Maritz.MMS.Entities.Participant;
using Maritz.MMS.Entities.Performance;
using Maritz.MMS.Entities.PointsBank;
using MarsFramework.Entities;
using MarsFramework.Interfaces;
using QUASATOR;

namespace QUASATORExample
{
    static class Program
    {
        static int Main(string[] args)
        {
            // The length check comes first, so args[0] is never read when fewer than two arguments
            // are given. GetMethod looks the name up on the interface and returns null for an
            // unknown operation, which leads to the usage text.
            MethodInfo operation = args.Length < 2 ? null : typeof(IPointsBankImpl).GetMethod(args[0]);
            if (operation == null)
            {
                Console.Error.WriteLine("Usage: QUASATOR.Example.exe <Operation> <request.json> [Name=Value ...]");
                Console.Error.WriteLine("Operation: one of " + string.Join(", ", typeof(IPointsBankImpl).GetMethods().Select(m => m.Name)));
                // Exit code 2 marks a usage error and 0 marks a completed call. Any other failure
                // leaves Main as an exception rather than as a code.
                return 2;
            }

            // The service's own overload of the operation names the MethodData type that it expects.
            Type methodDataType = typeof(QUASATORPointBankService).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(m => m.Name == args[0] && m.GetParameters().Length == 3).GetParameters()[0].ParameterType;

            // Two serializers are needed because the converter's Serialize throws
            // NotSupportedException. If it were registered on the writer, printing a result that
            // holds ParticipantIdentity, RedemptionDetails, RedemptionInformation or
            // PricingInformation would fail.
            var serializer = new JavaScriptSerializer();
            var reader = new JavaScriptSerializer();
            reader.RegisterConverters(new[] { new CollectionMembersConverter() });
            // MethodData gets the runtime type found by reflection, so the JSON members must match
            // that type's properties. Each run gets new EventID and TransactionID values.
            var data = new ImplementationDataObject
            {
                MethodData = reader.Deserialize(File.ReadAllText(args[1]), methodDataType),
                appData = new ApplicationData(),
                iEvent = new MMSEvent
                {
                    EventID = Guid.NewGuid(),
                    TransactionID = Guid.NewGuid(),
                    ClientName = "QUASATOR.Example",
                    StartDateTime = DateTime.Now,
                    Mode = Mode.PROCESSING
                }
            };
            foreach (string attribute in args.Skip(2))
            {
                // IndexOf finds the first '=', so the value may itself contain '='. For example,
                // "Key=a=b" gives name "Key" and value "a=b". An argument with no '=' gives -1,
                // and Substring(0, -1) throws ArgumentOutOfRangeException.
                int separator = attribute.IndexOf('=');
                data.appData.Attributes[attribute.Substring(0, separator)] = attribute.Substring(separator + 1);
            }

            // The using block disposes the service after the call, even when the operation throws.
            using (var service = new QUASATORPointBankService())
            {
                // The method was looked up on the interface, so Invoke dispatches to the service's
                // implementation of it. An exception from the operation arrives wrapped in
                // TargetInvocationException.
                IPointsBankImpl pointsBank = service;
                Console.WriteLine(serializer.Serialize(operation.Invoke(pointsBank, new object[] { data })));
            }
            return 0;
        }
    }

    /// <summary>
    /// Reads the entities that have Collection&lt;T&gt; members, which mono's JavaScriptSerializer does not fill by itself.
    /// </summary>
    class CollectionMembersConverter : JavaScriptConverter
    {
        public override IEnumerable<Type> SupportedTypes
        {
            // Only these four types go through this converter; every other type is read by the
            // serializer's default handling.
            get { return new[] { typeof(ParticipantIdentity), typeof(RedemptionDetails), typeof(RedemptionInformation), typeof(PricingInformation) }; }
        }

        /// <summary>
        /// A JSON key with no property of exactly that name, or with a null value, is skipped, so
        /// that property keeps its default. Activator.CreateInstance needs a parameterless
        /// constructor on the type.
        /// </summary>
        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            object entity = Activator.CreateInstance(type);
            foreach (KeyValuePair<string, object> member in dictionary)
            {
                PropertyInfo property = type.GetProperty(member.Key);
                if (property == null || member.Value == null)
                    continue;
                Type memberType = property.PropertyType;
                // Only a property declared exactly as Collection<T> takes this path. Other list
                // types fall through to ConvertToType.
                if (memberType.IsGenericType && memberType.GetGenericTypeDefinition() == typeof(Collection<>))
                {
                    // Collection<T> implements the non-generic IList, so each item, converted to
                    // T, can be added as an object. Items of one of the four supported types are
                    // read by this converter again.
                    var collection = (IList)Activator.CreateInstance(memberType);
                    foreach (object item in (IEnumerable)member.Value)
                        collection.Add(serializer.ConvertToType(item, memberType.GetGenericArguments()[0]));
                    property.SetValue(entity, collection);
                }
                else
                {
                    property.SetValue(entity, serializer.ConvertToType(member.Value, memberType));
                }
            }
            return entity;
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            // The converter only reads, which is why the result is printed by a serializer without
            // it.
            throw new NotSupportedException();
        }
    }
}
