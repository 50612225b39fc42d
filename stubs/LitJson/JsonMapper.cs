// Stand-in for LitJson: JsonMapper maps public fields and properties, handed on to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LitJson
{
	public static class JsonMapper
	{
		// LitJson's mapping: public fields and properties, properties first; get-only ones are written, not read
		class LitJsonResolver : DefaultContractResolver
		{
			protected override List<MemberInfo> GetSerializableMembers(Type objectType)
			{
				var props = objectType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
					.Where(p => p.CanRead && p.GetIndexParameters().Length == 0);
				return props.Cast<MemberInfo>().Concat(objectType.GetFields(BindingFlags.Public | BindingFlags.Instance)).ToList();
			}

			protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
			{
				var p = base.CreateProperty(member, memberSerialization);
				p.Ignored = false;
				p.Readable = true;
				p.Writable = !(member is PropertyInfo pi) || pi.CanWrite;
				if (!p.Writable) p.ShouldDeserialize = o => false;
				return p;
			}
		}

		/// <summary>
		/// Replace makes a list or object that a constructor already filled take the JSON's value,
		/// as LitJson assigns it, where Newtonsoft by default would add to it.
		/// </summary>
		static readonly JsonSerializerSettings settings = new JsonSerializerSettings {
			ContractResolver = new LitJsonResolver(),
			ObjectCreationHandling = ObjectCreationHandling.Replace,
			DateParseHandling = DateParseHandling.None,
		};

		public static string ToJson(object obj) { return JsonConvert.SerializeObject(obj, settings); }

		public static T ToObject<T>(string json) { return JsonConvert.DeserializeObject<T>(json, settings); }
	}
}
