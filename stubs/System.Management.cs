// Stand-in for WMI (System.Management), which Mono does not implement: only the members that
// src/WMIAlririoCheck.cs calls. "Select * from <class>" is answered from the machine's DMI identity
// files (/sys/class/dmi/id, or the folder that the environment variable DMI_PATH names).
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
	public class WqlObjectQuery
	{
		public WqlObjectQuery(string queryString)
		{
			QueryString = queryString;
		}

		public string QueryString { get; set; }
	}

	public class ManagementObject
	{
		private readonly Dictionary<string, object> properties;

		internal ManagementObject(Dictionary<string, object> properties)
		{
			this.properties = properties;
		}

		public object this[string propertyName]
		{
			get
			{
				object value;
				// A property name that the dictionary lacks gives null in this stub, unlike WMI,
				// which throws a ManagementException.
				return properties.TryGetValue(propertyName, out value) ? value : null;
			}
		}
	}

	public class ManagementObjectSearcher : IDisposable
	{
		private const string Select = "select * from ";

		public ManagementObjectSearcher(WqlObjectQuery query)
		{
			Query = query;
		}

		public WqlObjectQuery Query { get; set; }

		public ManagementObject[] Get()
		{
			string query = Query.QueryString.Trim();
			string className = query.StartsWith(Select, StringComparison.OrdinalIgnoreCase) ? query.Substring(Select.Length).Trim() : "";
			string vendor = Dmi("sys_vendor");
			string product = Dmi("product_name");

			if (className.Equals("Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase))
			{
				return new[] { new ManagementObject(new Dictionary<string, object> {
					{ "Manufacturer", vendor }, { "Model", product } }) };
			}
			if (className.Equals("Win32_ComputerSystemProduct", StringComparison.OrdinalIgnoreCase))
			{
				return new[] { new ManagementObject(new Dictionary<string, object> {
					{ "Name", product }, { "Vendor", vendor } }) };
			}
			return new ManagementObject[0];
		}

		public void Dispose()
		{
		}

		private static string Dmi(string fileName)
		{
			string path = Path.Combine(Environment.GetEnvironmentVariable("DMI_PATH") ?? "/sys/class/dmi/id", fileName);
			return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
		}
	}
}
