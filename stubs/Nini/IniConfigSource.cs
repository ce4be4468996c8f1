// Stand-in for the Nini configuration library (Nini.Config): only what Config.cs calls.
// The INI reading is handed on to the ini-parser-netstandard package.
using IniParser;
using IniParser.Model;

namespace Nini.Config
{
	public interface IConfigSource
	{
		ConfigCollection Configs { get; }
	}

	public class IniConfigSource : IConfigSource
	{
		public IniConfigSource(string file)
		{
			Configs = new ConfigCollection(new FileIniDataParser().ReadFile(file));
		}

		public ConfigCollection Configs { get; private set; }
	}

	public class ConfigCollection
	{
		private IniData data;

		public ConfigCollection(IniData data)
		{
			this.data = data;
		}

		public IniConfig this[string section]
		{
			get { return new IniConfig(data[section]); }
		}
	}

	public class IniConfig
	{
		private KeyDataCollection keys;

		public IniConfig(KeyDataCollection keys)
		{
			this.keys = keys;
		}

		// null when the key is missing, as Nini gives
		public string Get(string key)
		{
			return keys[key];
		}
	}
}
