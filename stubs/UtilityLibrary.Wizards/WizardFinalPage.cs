// Replacement for the UtilityLibrary.Wizards control library, written for SQL Expeditor:
// only the members that the program uses.
namespace UtilityLibrary.Wizards
{
	/// <summary>
	/// A welcome-style page; on a page whose FinishPage is set, Next reads Finish and raises the
	/// wizard's Finish event.
	/// </summary>
	public class WizardFinalPage : WizardWelcomePage
	{
		public bool FinishPage;
		public bool WelcomePage;
	}
}
