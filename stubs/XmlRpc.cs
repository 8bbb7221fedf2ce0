// Stand-in for XML-RPC.NET (CookComputing.XmlRpc), which no package serves: a small XML-RPC client over HTTP
// with what the project calls. Values: int, string, and structs from and into an object's public fields.
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
	[AttributeUsage(AttributeTargets.Method)]
	public class XmlRpcMethodAttribute : Attribute
	{
		public XmlRpcMethodAttribute(string method)
		{
			Method = method;
		}

		public string Method { get; private set; }
	}

	public class XmlRpcClientProtocol
	{
		public string Url { get; set; }

		// methodName is the .NET method of this class; the call goes out under the XmlRpcMethod name of the interface method it implements
		public object Invoke(string methodName, params object[] parameters)
		{
			MethodInfo method = GetType().GetMethod(methodName);
			var attribute = GetType().GetInterfaces()
				.Select(i => GetType().GetInterfaceMap(i))
				.SelectMany(map => map.TargetMethods.Zip(map.InterfaceMethods, (target, declared) => target == method ? declared.GetCustomAttribute<XmlRpcMethodAttribute>() : null))
				.First(a => a != null);

			var call = new XElement("methodCall", new XElement("methodName", attribute.Method),
				new XElement("params", parameters.Select(p => new XElement("param", Encode(p)))));
			string response;
			using (var web = new WebClient())
			{
				web.Headers[HttpRequestHeader.ContentType] = "text/xml";
				response = web.UploadString(Url, call.ToString());
			}

			XElement answer = XDocument.Parse(response).Root;
			XElement fault = answer.Element("fault");
			// A fault throws a plain Exception with only faultString, unlike XML-RPC.NET, which
			// throws XmlRpcFaultException.
			if (fault != null)
				throw new Exception(((Fault)Decode(fault.Element("value"), typeof(Fault))).faultString);
			return Decode(answer.Element("params").Element("param").Element("value"), method.ReturnType);
		}

		private class Fault
		{
			public string faultString;
		}

		private static XElement Encode(object value)
		{
			if (value is int)
				return new XElement("value", new XElement("int", value));
			if (value is string)
				return new XElement("value", new XElement("string", value));
			// Anything but int or string, bool and double included, becomes a struct of public
			// fields; XML-RPC.NET sends boolean and double.
			return new XElement("value", new XElement("struct", value.GetType().GetFields()
				.Where(f => f.GetValue(value) != null)
				.Select(f => new XElement("member", new XElement("name", f.Name), Encode(f.GetValue(value))))));
		}

		private static object Decode(XElement value, Type type)
		{
			XElement typed = value.Elements().FirstOrDefault();
			if (typed == null)
				return value.Value;
			if (typed.Name != "struct")
				return Convert.ChangeType(typed.Value, type);
			object result = Activator.CreateInstance(type, true);
			foreach (XElement member in typed.Elements("member"))
			{
				FieldInfo field = type.GetField(member.Element("name").Value);
				if (field != null)
					field.SetValue(result, Decode(member.Element("value"), field.FieldType));
			}
			return result;
		}
	}
}
