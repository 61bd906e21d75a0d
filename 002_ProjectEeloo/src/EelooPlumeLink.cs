using System;

namespace ProjectEeloo
{
    // Sends a value to a named effect controller through the plugin's own
    // read/write calls.
    public sealed class EelooPlumeLink
    {
    	/// <summary>
    	/// getValues and setValue are the caller's read and write for a controller name.
    	/// </summary>
    	public EelooPlumeLink(string controller, Func<string, float[]> getValues, Action<string, float> setValue)
    	{
    		this.controller = controller;
    		this.getValues = getValues;
    		this.setValue = setValue;
    	}

    	readonly string controller;
    	readonly Func<string, float[]> getValues;
    	readonly Action<string, float> setValue;
    	int waited;

    	// Set once the link has given up or failed.
    	public bool IsOff { get; private set; }

    	// The read that failed; null while nothing has failed.
    	public Exception Error { get; private set; }

    	// The controller's own reader, or null when the module offers none.
    	// Tries GetControllerValues(string) first, then FindController(string).Get().
    	public static Func<string, float[]> Reader(object module)
    	{
    		// `module` must not be null, since GetType on null throws.
    		Type type = module.GetType();
    		Type[] parameterTypes = new Type[] { typeof(string) };

    		// Only public instance methods taking exactly one string match.
    		var direct = type.GetMethod(
    			"GetControllerValues", flags, null, parameterTypes, null);
    		if (direct != null && direct.ReturnType == typeof(float[]))
    			return (Func<string, float[]>) Delegate.CreateDelegate(
    				typeof(Func<string, float[]>), module, direct);

    		var find = type.GetMethod("FindController", flags, null, parameterTypes, null);
    		// Get must take no arguments and return exactly float[].
    		var get = find == null ? null : find.ReturnType.GetMethod(
    			"Get", flags, null, Type.EmptyTypes, null);
    		if (get == null || get.ReturnType != typeof(float[])) return null;

    		// One argument array is shared by every call of the returned reader, so calls must not
    		// overlap.
    		object[] arguments = new object[1];
    		return delegate(string name)
    		{
    			arguments[0] = name;
    			object controller = find.Invoke(module, arguments);
    			// A missing controller reads as null, which Push counts as not ready.
    			return controller != null ? (float[]) get.Invoke(controller, null) : null;
    		};
    	}

    	// One read per call; the value is sent only when it differs from the
    	// controller's current one. NaN is sent as zero.
    	public Outcome Push(float value)
    	{
    		if (IsOff) return Outcome.Off;
    		if (float.IsNaN(value)) value = 0f;

    		// Any exception from the read or the write turns the link off for good and is kept in
    		// Error.
    		try
    		{
    			float[] before = getValues(controller);

    			if (before != null && before.Length > 0)
    			{
    				// A good read resets the count, so only consecutive empty reads lead to giving
    				// up.
    				waited = 0;
    				if (before[0] == value) return Outcome.Unchanged;
    				setValue(controller, value);
    				return Outcome.Sent;
    			}

    			// Calls 1 to 499 of an empty run return NotReady; the 500th returns GaveUp.
    			if (++waited < GiveUpCalls) return Outcome.NotReady;

    			IsOff = true;
    			return Outcome.GaveUp;
    		}
    		catch (Exception e) { IsOff = true; Error = e; return Outcome.Failed; }
    	}

    	const System.Reflection.BindingFlags flags =
    		System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;

    	public const int GiveUpCalls = 500;

    	public enum Outcome { Sent, Unchanged, NotReady, GaveUp, Failed, Off }
    }
}
