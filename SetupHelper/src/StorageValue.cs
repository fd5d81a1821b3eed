namespace SetupHelper
{
	public class StorageValue
	{
		public string Key { get; private set; }
		public string Value { get; private set; }

		public StorageValue(string key, string value)
		{
			Key = key;
			Value = value;
		}
	}
}
