/*
 * Wraps an experiment's text with a file name; ToString returns the text alone.
 */
namespace vellefen.datamodel
{
	public class ExperimentText
	{
		public string Text;
		public string Filename;

		public ExperimentText()
		{
			this.Text = "";
		}

		/// <summary>
		/// Copies only Text, so Filename stays null in the copy.
		/// </summary>
		public ExperimentText(ExperimentText other)
		{
			this.Text = other.Text;
		}

		public override string ToString()
		{
			return this.Text;
		}
	}
}
