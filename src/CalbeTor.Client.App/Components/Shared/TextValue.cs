/*
 * A plain pairing of display text with a typed value, without change notification.
 */
namespace CalbeTor.Client.App.Components.Shared
{
	public class TextValue<T>
	{
		public string Text { get; set; }
		public T Value { get; set; }

		public TextValue()
		{

		}

		public TextValue(string text, T value)
		{
			Text = text;
			Value = value;
		}
	}
}
