// Stand-in for the maker's EVTARA.FIT.Analytics library, which no registry serves: only the
// members ActMonRecord calls, building the usage event's JSON with Newtonsoft.Json.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVTARA.FIT.Analytics
{
	/// <summary>
	/// Who sends the usage events.
	/// </summary>
	public class AnalyticsConfig
	{
		public Guid ClientID { get; set; }
		public bool IsInternalMachine { get; set; }
	}

	/// <summary>
	/// A JSON object of named values, which may hold nested maps.
	/// </summary>
	public class PropertyMap
	{
		readonly JObject _json;

		public PropertyMap() : this(new JObject())
		{
		}

		PropertyMap(JObject json)
		{
			_json = json;
		}

		public void SetString(string name, string value)
		{
			_json[name] = value;
		}

		public void SetBool(string name, bool value)
		{
			_json[name] = value;
		}

		/// <summary>
		/// Adds an empty map under the name and gives it back to be filled.
		/// </summary>
		public PropertyMap SetNewPropertyMap(string name)
		{
			var child = new JObject();
			_json[name] = child;
			return new PropertyMap(child);
		}

		public string ToJSONString(bool indented)
		{
			return _json.ToString(indented ? Formatting.Indented : Formatting.None);
		}
	}
}
