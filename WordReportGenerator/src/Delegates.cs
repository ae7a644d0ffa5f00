/*
 * Declares a path-and-XML-flag callback and a parameterless callback.
 */
namespace WordReportGenerator {

	public delegate void DelegateLoadDocument(string s, bool isxml);

	public delegate void DelegateThreadFinished();
}
