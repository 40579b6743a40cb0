/// <summary>
/// Stores a named output value, null until SetValue, plus a synchronous flag that SetAsynchronous
/// clears.
/// </summary>
internal class OutParam : NetPlugin.IOutParameter
{
	protected string m_strVarName;
	protected string m_strValue;
	protected bool m_bSynchronous;

	public OutParam(string strVarName)
	{
		m_strVarName = strVarName;
		m_strValue = null;

		m_bSynchronous = true;
	}

	public void SetAsynchronous()
	{
		m_bSynchronous = false;
	}

	public virtual string GetValue()
	{
		return m_strValue;
	}

	public bool SetValue(string strNewValue)
	{
		m_strValue = strNewValue;
		// Reports success for every value, null included.
		return true;
	}

	public string GetName()
	{
		return m_strVarName;
	}
}
