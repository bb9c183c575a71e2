/*
 * Animates the TextColor of eight kinds of text-bearing controls toward a target color and reports
 * completion through a task. Each class has one public TextColorTo that validates its arguments,
 * replaces a null TextColor with transparent, and builds a parent Animation from four per-channel
 * child animations that all span the full timeline. Each child captures its channel's starting
 * value when it is created. On every frame it rewrites only that channel of the current TextColor,
 * so the four writes combine into one color. The task yields true from the commit's finished
 * callback, or false if an ArgumentException is caught during setup.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Core.Extensions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls;

/// <summary>
/// Button variant. The seven classes after it repeat the same body for their own control type, so a
/// behavior change here normally has to be made in all eight.
/// </summary>
public static class ColorAnimationExtensions_Button
{
	/// <summary>
	/// The result arrives later: the TaskCompletionSource is completed from the animation's
	/// finished callback, so awaiting the task waits for the fade. Null arguments and a failed
	/// ITextStyle check throw at once instead of completing the task. With the defaults, rate 16
	/// and length 250 give a 250 ms fade ticked about every 16 ms, roughly 15 or 16 frames.
	/// </summary>
	public static Task<bool> TextColorTo(this Button element, Color color, uint rate = 16u, uint length = 250u, Easing? easing = null)
	{
		ArgumentNullException.ThrowIfNull(element, "element");
		ArgumentNullException.ThrowIfNull(color, "color");
		if (element is not ITextStyle)
		{
			throw new ArgumentException("Element must implement ITextStyle", "element");
		}
		// This must come before the helper calls below. Each helper reads a channel of
		// element.TextColor as its start value, and that read would throw a NullReferenceException
		// on a null color. A control with no color set therefore fades from transparent.
		element.TextColor ??= Colors.Transparent;
		TaskCompletionSource<bool> animationCompletionSource = new TaskCompletionSource<bool>();
		try
		{
			Animation animation = new Animation();
			// Each child covers 0.0 to 1.0 of the parent, so all channels begin and finish
			// together. Example: from red (1,0,0,1) to blue (0,0,1,1) with linear easing, halfway
			// through red is 0.5, green 0, blue 0.5 and alpha 1.
			animation.Add(0.0, 1.0, Red(element, color.Red));
			animation.Add(0.0, 1.0, Green(element, color.Green));
			animation.Add(0.0, 1.0, Blue(element, color.Blue));
			animation.Add(0.0, 1.0, Alpha(element, color.Alpha));
			// The handle string is shared by all eight classes, so every color fade on one element
			// runs under the same name. The finished delegate ignores the arguments the animation
			// system passes to it and always records true.
			animation.Commit(element, "TextColorTo", rate, length, easing, delegate
			{
				animationCompletionSource.SetResult(result: true);
			});
		}
		catch (ArgumentException ex)
		{
			// Setup failures of this type reach only debug output, and the caller gets a task
			// already completed with false rather than an exception.
			System.Diagnostics.Debug.WriteLine($"{ex.GetType().Name} thrown in {typeof(ColorAnimationExtensions_Button).FullName}: {ex.Message}");
			animationCompletionSource.SetResult(result: false);
		}
		return animationCompletionSource.Task;
	}

	/// <summary>
	/// The start value element.TextColor.Red is sampled now, when the child is built just before
	/// Commit, not on the first frame. Each frame builds a new Color from the current TextColor
	/// with only red replaced. This keeps whatever the green, blue and alpha children last wrote.
	/// </summary>
	internal static Animation Red(Button element, float targetRed)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithRed(v);
		}, element.TextColor.Red, targetRed);
	}

	/// <summary>
	/// Green counterpart of Red: the start is sampled at construction, and only green is replaced
	/// on each frame.
	/// </summary>
	internal static Animation Green(Button element, float targetGreen)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithGreen(v);
		}, element.TextColor.Green, targetGreen);
	}

	/// <summary>
	/// Blue counterpart of Red, with the same sampling and per-frame replacement of a single
	/// channel.
	/// </summary>
	internal static Animation Blue(Button element, float targetBlue)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithBlue(v);
		}, element.TextColor.Blue, targetBlue);
	}

	/// <summary>
	/// Differs from the other three helpers only in casting the interpolated double to float before
	/// WithAlpha.
	/// </summary>
	internal static Animation Alpha(Button element, float targetAlpha)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithAlpha((float)v);
		}, element.TextColor.Alpha, targetAlpha);
	}
}

/// <summary>
/// DatePicker variant, identical in flow to the Button class: validate, default a null TextColor to
/// transparent, run four channel children, and report through the task.
/// </summary>
public static class ColorAnimationExtensions_DatePicker
{
	public static Task<bool> TextColorTo(this DatePicker element, Color color, uint rate = 16u, uint length = 250u, Easing? easing = null)
	{
		ArgumentNullException.ThrowIfNull(element, "element");
		ArgumentNullException.ThrowIfNull(color, "color");
		if (element is not ITextStyle)
		{
			throw new ArgumentException("Element must implement ITextStyle", "element");
		}
		// This is needed before Red, Green, Blue and Alpha are called below, because they read the
		// current channels as start values.
		element.TextColor ??= Colors.Transparent;
		TaskCompletionSource<bool> animationCompletionSource = new TaskCompletionSource<bool>();
		try
		{
			Animation animation = new Animation();
			animation.Add(0.0, 1.0, Red(element, color.Red));
			animation.Add(0.0, 1.0, Green(element, color.Green));
			animation.Add(0.0, 1.0, Blue(element, color.Blue));
			animation.Add(0.0, 1.0, Alpha(element, color.Alpha));
			animation.Commit(element, "TextColorTo", rate, length, easing, delegate
			{
				animationCompletionSource.SetResult(result: true);
			});
		}
		catch (ArgumentException ex)
		{
			// The message uses this class's full name, so the debug line shows which control
			// type's setup failed.
			System.Diagnostics.Debug.WriteLine($"{ex.GetType().Name} thrown in {typeof(ColorAnimationExtensions_DatePicker).FullName}: {ex.Message}");
			animationCompletionSource.SetResult(result: false);
		}
		return animationCompletionSource.Task;
	}

	internal static Animation Red(DatePicker element, float targetRed)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithRed(v);
		}, element.TextColor.Red, targetRed);
	}

	internal static Animation Green(DatePicker element, float targetGreen)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithGreen(v);
		}, element.TextColor.Green, targetGreen);
	}

	internal static Animation Blue(DatePicker element, float targetBlue)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithBlue(v);
		}, element.TextColor.Blue, targetBlue);
	}

	internal static Animation Alpha(DatePicker element, float targetAlpha)
	{
		return new Animation(delegate(double v)
		{
			// Alpha is cast to float here as in the Button version; the other channels pass the
			// double through.
			element.TextColor = element.TextColor.WithAlpha((float)v);
		}, element.TextColor.Alpha, targetAlpha);
	}
}

/// <summary>
/// Editor variant. Unlike Button and DatePicker, it checks against InputView and assigns through
/// the pattern variable.
/// </summary>
public static class ColorAnimationExtensions_Editor
{
	public static Task<bool> TextColorTo(this Editor element, Color color, uint rate = 16u, uint length = 250u, Easing? easing = null)
	{
		ArgumentNullException.ThrowIfNull(element, "element");
		ArgumentNullException.ThrowIfNull(color, "color");
		// Editor derives from InputView, so a non-null Editor matches this pattern, and textStyle
		// refers to the same object as element.
		if (element is not InputView textStyle)
		{
			throw new ArgumentException("Element must implement ITextStyle", "element");
		}
		// Writing through textStyle updates element.TextColor, which the helpers below read for
		// their start values.
		textStyle.TextColor ??= Colors.Transparent;
		TaskCompletionSource<bool> animationCompletionSource = new TaskCompletionSource<bool>();
		try
		{
			Animation animation = new Animation();
			animation.Add(0.0, 1.0, Red(element, color.Red));
			animation.Add(0.0, 1.0, Green(element, color.Green));
			animation.Add(0.0, 1.0, Blue(element, color.Blue));
			animation.Add(0.0, 1.0, Alpha(element, color.Alpha));
			animation.Commit(element, "TextColorTo", rate, length, easing, delegate
			{
				animationCompletionSource.SetResult(result: true);
			});
		}
		catch (ArgumentException ex)
		{
			System.Diagnostics.Debug.WriteLine($"{ex.GetType().Name} thrown in {typeof(ColorAnimationExtensions_Editor).FullName}: {ex.Message}");
			animationCompletionSource.SetResult(result: false);
		}
		return animationCompletionSource.Task;
	}

	/// <summary>
	/// When called from TextColorTo, the start red is read after the null default above, so it is
	/// never taken from a null color.
	/// </summary>
	internal static Animation Red(Editor element, float targetRed)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithRed(v);
		}, element.TextColor.Red, targetRed);
	}

	internal static Animation Green(Editor element, float targetGreen)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithGreen(v);
		}, element.TextColor.Green, targetGreen);
	}

	internal static Animation Blue(Editor element, float targetBlue)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithBlue(v);
		}, element.TextColor.Blue, targetBlue);
	}

	internal static Animation Alpha(Editor element, float targetAlpha)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithAlpha((float)v);
		}, element.TextColor.Alpha, targetAlpha);
	}
}

/// <summary>
/// Entry variant, using the same InputView pattern check as the Editor class.
/// </summary>
public static class ColorAnimationExtensions_Entry
{
	public static Task<bool> TextColorTo(this Entry element, Color color, uint rate = 16u, uint length = 250u, Easing? easing = null)
	{
		ArgumentNullException.ThrowIfNull(element, "element");
		ArgumentNullException.ThrowIfNull(color, "color");
		// Entry also derives from InputView, so textStyle and element are one object, and the null
		// default below affects element.TextColor.
		if (element is not InputView textStyle)
		{
			throw new ArgumentException("Element must implement ITextStyle", "element");
		}
		textStyle.TextColor ??= Colors.Transparent;
		TaskCompletionSource<bool> animationCompletionSource = new TaskCompletionSource<bool>();
		try
		{
			Animation animation = new Animation();
			animation.Add(0.0, 1.0, Red(element, color.Red));
			animation.Add(0.0, 1.0, Green(element, color.Green));
			animation.Add(0.0, 1.0, Blue(element, color.Blue));
			animation.Add(0.0, 1.0, Alpha(element, color.Alpha));
			animation.Commit(element, "TextColorTo", rate, length, easing, delegate
			{
				// SetResult runs when the committed animation finishes; the task has no other path
				// to true.
				animationCompletionSource.SetResult(result: true);
			});
		}
		catch (ArgumentException ex)
		{
			System.Diagnostics.Debug.WriteLine($"{ex.GetType().Name} thrown in {typeof(ColorAnimationExtensions_Entry).FullName}: {ex.Message}");
			animationCompletionSource.SetResult(result: false);
		}
		return animationCompletionSource.Task;
	}

	internal static Animation Red(Entry element, float targetRed)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithRed(v);
		}, element.TextColor.Red, targetRed);
	}

	internal static Animation Green(Entry element, float targetGreen)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithGreen(v);
		}, element.TextColor.Green, targetGreen);
	}

	internal static Animation Blue(Entry element, float targetBlue)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithBlue(v);
		}, element.TextColor.Blue, targetBlue);
	}

	internal static Animation Alpha(Entry element, float targetAlpha)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithAlpha((float)v);
		}, element.TextColor.Alpha, targetAlpha);
	}
}

/// <summary>
/// Base-type variant. It accepts any InputView, so an Editor or Entry that is typed as InputView at
/// the call site binds here instead of to its specific class.
/// </summary>
public static class ColorAnimationExtensions_InputView
{
	public static Task<bool> TextColorTo(this InputView element, Color color, uint rate = 16u, uint length = 250u, Easing? easing = null)
	{
		ArgumentNullException.ThrowIfNull(element, "element");
		ArgumentNullException.ThrowIfNull(color, "color");
		// The parameter is already typed InputView, so a non-null element always matches, and
		// textStyle is element itself.
		if (element is not InputView textStyle)
		{
			throw new ArgumentException("Element must implement ITextStyle", "element");
		}
		textStyle.TextColor ??= Colors.Transparent;
		TaskCompletionSource<bool> animationCompletionSource = new TaskCompletionSource<bool>();
		try
		{
			Animation animation = new Animation();
			animation.Add(0.0, 1.0, Red(element, color.Red));
			animation.Add(0.0, 1.0, Green(element, color.Green));
			animation.Add(0.0, 1.0, Blue(element, color.Blue));
			animation.Add(0.0, 1.0, Alpha(element, color.Alpha));
			animation.Commit(element, "TextColorTo", rate, length, easing, delegate
			{
				animationCompletionSource.SetResult(result: true);
			});
		}
		catch (ArgumentException ex)
		{
			System.Diagnostics.Debug.WriteLine($"{ex.GetType().Name} thrown in {typeof(ColorAnimationExtensions_InputView).FullName}: {ex.Message}");
			animationCompletionSource.SetResult(result: false);
		}
		return animationCompletionSource.Task;
	}

	/// <summary>
	/// These helpers take InputView, so they work for any derived control passed to this class's
	/// TextColorTo.
	/// </summary>
	internal static Animation Red(InputView element, float targetRed)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithRed(v);
		}, element.TextColor.Red, targetRed);
	}

	internal static Animation Green(InputView element, float targetGreen)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithGreen(v);
		}, element.TextColor.Green, targetGreen);
	}

	internal static Animation Blue(InputView element, float targetBlue)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithBlue(v);
		}, element.TextColor.Blue, targetBlue);
	}

	internal static Animation Alpha(InputView element, float targetAlpha)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithAlpha((float)v);
		}, element.TextColor.Alpha, targetAlpha);
	}
}

/// <summary>
/// Label variant, with the same flow and ITextStyle check as Button.
/// </summary>
public static class ColorAnimationExtensions_Label
{
	public static Task<bool> TextColorTo(this Label element, Color color, uint rate = 16u, uint length = 250u, Easing? easing = null)
	{
		ArgumentNullException.ThrowIfNull(element, "element");
		ArgumentNullException.ThrowIfNull(color, "color");
		if (element is not ITextStyle)
		{
			throw new ArgumentException("Element must implement ITextStyle", "element");
		}
		// The ordering rule is the same as in the Button class: the default must come before the
		// helper calls that sample start channels.
		element.TextColor ??= Colors.Transparent;
		TaskCompletionSource<bool> animationCompletionSource = new TaskCompletionSource<bool>();
		try
		{
			Animation animation = new Animation();
			animation.Add(0.0, 1.0, Red(element, color.Red));
			animation.Add(0.0, 1.0, Green(element, color.Green));
			animation.Add(0.0, 1.0, Blue(element, color.Blue));
			animation.Add(0.0, 1.0, Alpha(element, color.Alpha));
			animation.Commit(element, "TextColorTo", rate, length, easing, delegate
			{
				animationCompletionSource.SetResult(result: true);
			});
		}
		catch (ArgumentException ex)
		{
			System.Diagnostics.Debug.WriteLine($"{ex.GetType().Name} thrown in {typeof(ColorAnimationExtensions_Label).FullName}: {ex.Message}");
			animationCompletionSource.SetResult(result: false);
		}
		return animationCompletionSource.Task;
	}

	internal static Animation Red(Label element, float targetRed)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithRed(v);
		}, element.TextColor.Red, targetRed);
	}

	internal static Animation Green(Label element, float targetGreen)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithGreen(v);
		}, element.TextColor.Green, targetGreen);
	}

	internal static Animation Blue(Label element, float targetBlue)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithBlue(v);
		}, element.TextColor.Blue, targetBlue);
	}

	/// <summary>
	/// The alpha target comes from color.Alpha as passed by TextColorTo. A target of 0 fades the
	/// text out fully while the RGB children still run.
	/// </summary>
	internal static Animation Alpha(Label element, float targetAlpha)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithAlpha((float)v);
		}, element.TextColor.Alpha, targetAlpha);
	}
}

/// <summary>
/// Picker variant, with the same flow as Button.
/// </summary>
public static class ColorAnimationExtensions_Picker
{
	public static Task<bool> TextColorTo(this Picker element, Color color, uint rate = 16u, uint length = 250u, Easing? easing = null)
	{
		ArgumentNullException.ThrowIfNull(element, "element");
		ArgumentNullException.ThrowIfNull(color, "color");
		if (element is not ITextStyle)
		{
			throw new ArgumentException("Element must implement ITextStyle", "element");
		}
		// Picker's TextColor is defaulted here so that the channel reads in Red through Alpha have
		// a color to sample.
		element.TextColor ??= Colors.Transparent;
		TaskCompletionSource<bool> animationCompletionSource = new TaskCompletionSource<bool>();
		try
		{
			Animation animation = new Animation();
			animation.Add(0.0, 1.0, Red(element, color.Red));
			animation.Add(0.0, 1.0, Green(element, color.Green));
			animation.Add(0.0, 1.0, Blue(element, color.Blue));
			animation.Add(0.0, 1.0, Alpha(element, color.Alpha));
			animation.Commit(element, "TextColorTo", rate, length, easing, delegate
			{
				animationCompletionSource.SetResult(result: true);
			});
		}
		catch (ArgumentException ex)
		{
			System.Diagnostics.Debug.WriteLine($"{ex.GetType().Name} thrown in {typeof(ColorAnimationExtensions_Picker).FullName}: {ex.Message}");
			animationCompletionSource.SetResult(result: false);
		}
		return animationCompletionSource.Task;
	}

	/// <summary>
	/// Each Picker helper returns a child that has not started; it runs only once it has been added
	/// to the parent and committed in TextColorTo.
	/// </summary>
	internal static Animation Red(Picker element, float targetRed)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithRed(v);
		}, element.TextColor.Red, targetRed);
	}

	internal static Animation Green(Picker element, float targetGreen)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithGreen(v);
		}, element.TextColor.Green, targetGreen);
	}

	internal static Animation Blue(Picker element, float targetBlue)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithBlue(v);
		}, element.TextColor.Blue, targetBlue);
	}

	internal static Animation Alpha(Picker element, float targetAlpha)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithAlpha((float)v);
		}, element.TextColor.Alpha, targetAlpha);
	}
}

/// <summary>
/// RadioButton variant, the last of the eight, with the same flow as Button.
/// </summary>
public static class ColorAnimationExtensions_RadioButton
{
	public static Task<bool> TextColorTo(this RadioButton element, Color color, uint rate = 16u, uint length = 250u, Easing? easing = null)
	{
		ArgumentNullException.ThrowIfNull(element, "element");
		ArgumentNullException.ThrowIfNull(color, "color");
		if (element is not ITextStyle)
		{
			throw new ArgumentException("Element must implement ITextStyle", "element");
		}
		element.TextColor ??= Colors.Transparent;
		TaskCompletionSource<bool> animationCompletionSource = new TaskCompletionSource<bool>();
		try
		{
			Animation animation = new Animation();
			animation.Add(0.0, 1.0, Red(element, color.Red));
			animation.Add(0.0, 1.0, Green(element, color.Green));
			animation.Add(0.0, 1.0, Blue(element, color.Blue));
			animation.Add(0.0, 1.0, Alpha(element, color.Alpha));
			// Committing on the RadioButton ties the animation to that element; the four children
			// cannot run without this call.
			animation.Commit(element, "TextColorTo", rate, length, easing, delegate
			{
				animationCompletionSource.SetResult(result: true);
			});
		}
		catch (ArgumentException ex)
		{
			System.Diagnostics.Debug.WriteLine($"{ex.GetType().Name} thrown in {typeof(ColorAnimationExtensions_RadioButton).FullName}: {ex.Message}");
			// Completing with false here leaves the task usable for callers that only await it and
			// test the result.
			animationCompletionSource.SetResult(result: false);
		}
		return animationCompletionSource.Task;
	}

	internal static Animation Red(RadioButton element, float targetRed)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithRed(v);
		}, element.TextColor.Red, targetRed);
	}

	internal static Animation Green(RadioButton element, float targetGreen)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithGreen(v);
		}, element.TextColor.Green, targetGreen);
	}

	internal static Animation Blue(RadioButton element, float targetBlue)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithBlue(v);
		}, element.TextColor.Blue, targetBlue);
	}

	/// <summary>
	/// As in every class, alpha is the only channel cast to float before it is applied.
	/// </summary>
	internal static Animation Alpha(RadioButton element, float targetAlpha)
	{
		return new Animation(delegate(double v)
		{
			element.TextColor = element.TextColor.WithAlpha((float)v);
		}, element.TextColor.Alpha, targetAlpha);
	}
}
