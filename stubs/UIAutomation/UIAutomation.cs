// Stand-in for the UI Automation host (UIAutomationClient and UIAutomationTypes), which Mono does
// not have. ActMonRecord.csproj compiles it in when it is built outside Windows. There is no
// desktop tree here: RootElement has no child windows, so searches find none and nothing is closed.
using System;

namespace System.Windows.Automation
{
	public enum TreeScope
	{
		Element = 1,
		Children = 2,
		Descendants = 4,
		Subtree = Element | Children | Descendants,
	}

	public class AutomationProperty
	{
	}

	public class AutomationPattern
	{
	}

	public class Condition
	{
	}

	public class AndCondition : Condition
	{
		public AndCondition(params Condition[] conditions)
		{
		}
	}

	public class PropertyCondition : Condition
	{
		public PropertyCondition(AutomationProperty property, object value)
		{
		}
	}

	public class ControlType
	{
		public static readonly ControlType Window = new ControlType();
	}

	public class WindowPattern
	{
		public static readonly AutomationPattern Pattern = new AutomationPattern();

		public void Close()
		{
		}
	}

	public class AutomationElement
	{
		public static readonly AutomationProperty ProcessIdProperty = new AutomationProperty();
		public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty();

		public static AutomationElement RootElement
		{
			get { return new AutomationElement(); }
		}

		public AutomationElement[] FindAll(TreeScope scope, Condition condition)
		{
			return new AutomationElement[0];
		}

		public object GetCurrentPattern(AutomationPattern pattern)
		{
			throw new InvalidOperationException("The element does not support this pattern.");
		}
	}
}
