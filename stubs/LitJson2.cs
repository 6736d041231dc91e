// Stand-in for LitJson2, the JSON reader that the mod ships with: it hands on to NuGet's LitJson.
using System.Collections.Generic;

namespace LitJson2
{
    public static class JsonMapper
    {
        public static JsonData ToObject(string json) => new JsonData(LitJson.JsonMapper.ToObject(json));
    }

    public class JsonData
    {
        private readonly LitJson.JsonData m_data;

        internal JsonData(LitJson.JsonData data)
        {
            m_data = data;
        }

        public ICollection<string> Keys => m_data.Keys;
        public JsonData this[string key] => new JsonData(m_data[key]);
        public override string ToString() => m_data.ToString();
    }
}
