/*
 * Dialog that lets the user pick one of twelve interface languages and applies the choice when OK
 * is pressed. The constructor copies the static LastSetLanguage into the pending NewSetLanguage,
 * ticks the matching radio button, then sets IsInitialised. From then on, each CheckedChanged
 * handler records its own language as the pending choice. buttonOK_Click compares the pending
 * choice with LastSetLanguage, and only on a difference stores it, calls TextLibrary.SetLanguage
 * and refreshes the ribbon. Callers read WasChanged after the dialog closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ViewRanger.UI;

public class ChooseLanguage : Form
{
	/// <summary>
	/// Static, so it is shared by every instance and outlives each dialog; the next dialog
	/// preselects this value.
	/// </summary>
	public static ViewRangerLanguage LastSetLanguage;

	/// <summary>
	/// Starts equal to LastSetLanguage, so pressing OK without touching a button counts as no
	/// change.
	/// </summary>
	private ViewRangerLanguage NewSetLanguage;

	/// <summary>
	/// Stays false while the constructor ticks the initial button, so the handlers ignore that
	/// programmatic check.
	/// </summary>
	private bool IsInitialised;

	/// <summary>
	/// Only buttonOK_Click assigns it; if the form is closed any other way it keeps its default of
	/// false.
	/// </summary>
	public bool WasChanged;

	private IContainer components;

	private RadioButton radioButtonEnglish;

	private RadioButton radioButtonHungarian;

	private Button buttonOK;

	private GroupBox groupBoxLanguages;

	private RadioButton radioButtonUkrainian;

	private RadioButton radioButtonItalian;

	private RadioButton radioButtonChineseMandarin;

	private RadioButton radioButtonSpanish;

	private RadioButton radioButtonRussian;

	private RadioButton radioButtonGerman;

	private RadioButton radioButtonFrench;

	private RadioButton radioButtonBelarusian;

	private RadioButton radioButtonJapanese;

	private RadioButton radioButtonChineseTraditional;

	public ChooseLanguage()
	{
		NewSetLanguage = LastSetLanguage;
		InitializeComponent();
		// If LastSetLanguage matches none of these cases, no button starts checked and the pending
		// choice keeps that value.
		switch (LastSetLanguage)
		{
		case ViewRangerLanguage.ENGLISH:
			radioButtonEnglish.Checked = true;
			break;
		case ViewRangerLanguage.HUNGARIAN:
			radioButtonHungarian.Checked = true;
			break;
		case ViewRangerLanguage.UKRAINIAN:
			radioButtonUkrainian.Checked = true;
			break;
		case ViewRangerLanguage.FRENCH:
			radioButtonFrench.Checked = true;
			break;
		case ViewRangerLanguage.GERMAN:
			radioButtonGerman.Checked = true;
			break;
		case ViewRangerLanguage.RUSSIAN:
			radioButtonRussian.Checked = true;
			break;
		case ViewRangerLanguage.SPANISH:
			radioButtonSpanish.Checked = true;
			break;
		case ViewRangerLanguage.CHINESE_MANDARIN:
			radioButtonChineseMandarin.Checked = true;
			break;
		case ViewRangerLanguage.ITALIAN:
			radioButtonItalian.Checked = true;
			break;
		case ViewRangerLanguage.BELARUSIAN:
			radioButtonBelarusian.Checked = true;
			break;
		case ViewRangerLanguage.JAPANESE:
			// The resource names do not follow language order: radioButton12 is Japanese and
			// radioButton11 is Traditional Chinese.
			radioButtonJapanese.Checked = true;
			break;
		case ViewRangerLanguage.CHINESE_TRADITIONAL:
			radioButtonChineseTraditional.Checked = true;
			break;
		}
		IsInitialised = true;
	}

	/// <summary>
	/// CheckedChanged fires on both the button losing and gaining the check, so the Checked test
	/// keeps only the new selection. Switching from English to French fires this handler
	/// (unchecked, ignored) and the French one (recorded).
	/// </summary>
	private void radioButtonEnglish_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButtonEnglish.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.ENGLISH;
		}
	}

	private void radioButtonHungarian_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButtonHungarian.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.HUNGARIAN;
		}
	}

	private void radioButtonUkrainian_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButtonUkrainian.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.UKRAINIAN;
		}
	}

	private void radioButtonFrench_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButtonFrench.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.FRENCH;
		}
	}

	private void radioButtonGerman_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButtonGerman.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.GERMAN;
		}
	}

	private void radioButtonRussian_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButtonRussian.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.RUSSIAN;
		}
	}

	private void radioButtonSpanish_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButtonSpanish.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.SPANISH;
		}
	}

	private void radioButtonChineseMandarin_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButtonChineseMandarin.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.CHINESE_MANDARIN;
		}
	}

	private void radioButtonItalian_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButtonItalian.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.ITALIAN;
		}
	}

	private void radioButtonBelarusian_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButtonBelarusian.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.BELARUSIAN;
		}
	}

	private void radioButtonJapanese_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButtonJapanese.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.JAPANESE;
		}
	}

	private void radioButtonChineseTraditional_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButtonChineseTraditional.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.CHINESE_TRADITIONAL;
		}
	}

	private void buttonOK_Click(object sender, EventArgs e)
	{
		// With English preselected and French clicked, FRENCH != ENGLISH, so the language is
		// applied; clicking French and then English again gives equal values and nothing is
		// applied.
		if (NewSetLanguage != LastSetLanguage)
		{
			LastSetLanguage = NewSetLanguage;
			TextLibrary.SetLanguage(NewSetLanguage);
			// Runs after SetLanguage, so the ribbon refresh happens once the new language is
			// already set.
			ViewRanger.thisApp.ModifyRibbonOnLanguageChange();
			WasChanged = true;
		}
		else
		{
			WasChanged = false;
		}
		// Reached in both branches, so WasChanged is always assigned before the form closes.
		Close();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// All twelve radio buttons sit inside groupBoxLanguages, so checking one unchecks the
	/// others; their texts and layout come from the form's resources.
	/// </summary>
	private void InitializeComponent()
	{
		ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(ChooseLanguage));
		radioButtonEnglish = new RadioButton();
		radioButtonHungarian = new RadioButton();
		buttonOK = new Button();
		groupBoxLanguages = new GroupBox();
		radioButtonJapanese = new RadioButton();
		radioButtonChineseTraditional = new RadioButton();
		radioButtonBelarusian = new RadioButton();
		radioButtonItalian = new RadioButton();
		radioButtonChineseMandarin = new RadioButton();
		radioButtonSpanish = new RadioButton();
		radioButtonRussian = new RadioButton();
		radioButtonGerman = new RadioButton();
		radioButtonFrench = new RadioButton();
		radioButtonUkrainian = new RadioButton();
		groupBoxLanguages.SuspendLayout();
		SuspendLayout();
		componentResourceManager.ApplyResources(radioButtonEnglish, "radioButton1");
		radioButtonEnglish.Name = "radioButton1";
		radioButtonEnglish.TabStop = true;
		radioButtonEnglish.UseVisualStyleBackColor = true;
		radioButtonEnglish.CheckedChanged += radioButtonEnglish_CheckedChanged;
		componentResourceManager.ApplyResources(radioButtonHungarian, "radioButton2");
		radioButtonHungarian.Name = "radioButton2";
		radioButtonHungarian.TabStop = true;
		radioButtonHungarian.UseVisualStyleBackColor = true;
		radioButtonHungarian.CheckedChanged += radioButtonHungarian_CheckedChanged;
		componentResourceManager.ApplyResources(buttonOK, "button1");
		buttonOK.Name = "button1";
		buttonOK.UseVisualStyleBackColor = true;
		buttonOK.Click += buttonOK_Click;
		groupBoxLanguages.Controls.Add(radioButtonJapanese);
		groupBoxLanguages.Controls.Add(radioButtonChineseTraditional);
		groupBoxLanguages.Controls.Add(radioButtonBelarusian);
		groupBoxLanguages.Controls.Add(radioButtonItalian);
		groupBoxLanguages.Controls.Add(radioButtonChineseMandarin);
		groupBoxLanguages.Controls.Add(radioButtonSpanish);
		groupBoxLanguages.Controls.Add(radioButtonRussian);
		groupBoxLanguages.Controls.Add(radioButtonGerman);
		groupBoxLanguages.Controls.Add(radioButtonFrench);
		groupBoxLanguages.Controls.Add(radioButtonUkrainian);
		groupBoxLanguages.Controls.Add(radioButtonHungarian);
		groupBoxLanguages.Controls.Add(radioButtonEnglish);
		componentResourceManager.ApplyResources(groupBoxLanguages, "groupBox1");
		groupBoxLanguages.Name = "groupBox1";
		groupBoxLanguages.TabStop = false;
		componentResourceManager.ApplyResources(radioButtonJapanese, "radioButton12");
		radioButtonJapanese.Name = "radioButton12";
		radioButtonJapanese.TabStop = true;
		radioButtonJapanese.UseVisualStyleBackColor = true;
		radioButtonJapanese.CheckedChanged += radioButtonJapanese_CheckedChanged;
		componentResourceManager.ApplyResources(radioButtonChineseTraditional, "radioButton11");
		radioButtonChineseTraditional.Name = "radioButton11";
		radioButtonChineseTraditional.TabStop = true;
		radioButtonChineseTraditional.UseVisualStyleBackColor = true;
		radioButtonChineseTraditional.CheckedChanged += radioButtonChineseTraditional_CheckedChanged;
		componentResourceManager.ApplyResources(radioButtonBelarusian, "radioButton10");
		radioButtonBelarusian.Name = "radioButton10";
		radioButtonBelarusian.TabStop = true;
		radioButtonBelarusian.UseVisualStyleBackColor = true;
		radioButtonBelarusian.CheckedChanged += radioButtonBelarusian_CheckedChanged;
		componentResourceManager.ApplyResources(radioButtonItalian, "radioButton9");
		radioButtonItalian.Name = "radioButton9";
		radioButtonItalian.TabStop = true;
		radioButtonItalian.UseVisualStyleBackColor = true;
		radioButtonItalian.CheckedChanged += radioButtonItalian_CheckedChanged;
		componentResourceManager.ApplyResources(radioButtonChineseMandarin, "radioButton8");
		radioButtonChineseMandarin.Name = "radioButton8";
		radioButtonChineseMandarin.TabStop = true;
		radioButtonChineseMandarin.UseVisualStyleBackColor = true;
		radioButtonChineseMandarin.CheckedChanged += radioButtonChineseMandarin_CheckedChanged;
		componentResourceManager.ApplyResources(radioButtonSpanish, "radioButton7");
		radioButtonSpanish.Name = "radioButton7";
		radioButtonSpanish.TabStop = true;
		radioButtonSpanish.UseVisualStyleBackColor = true;
		radioButtonSpanish.CheckedChanged += radioButtonSpanish_CheckedChanged;
		componentResourceManager.ApplyResources(radioButtonRussian, "radioButton6");
		radioButtonRussian.Name = "radioButton6";
		radioButtonRussian.TabStop = true;
		radioButtonRussian.UseVisualStyleBackColor = true;
		radioButtonRussian.CheckedChanged += radioButtonRussian_CheckedChanged;
		componentResourceManager.ApplyResources(radioButtonGerman, "radioButton5");
		radioButtonGerman.Name = "radioButton5";
		radioButtonGerman.TabStop = true;
		radioButtonGerman.UseVisualStyleBackColor = true;
		radioButtonGerman.CheckedChanged += radioButtonGerman_CheckedChanged;
		componentResourceManager.ApplyResources(radioButtonFrench, "radioButton4");
		radioButtonFrench.Name = "radioButton4";
		radioButtonFrench.TabStop = true;
		radioButtonFrench.UseVisualStyleBackColor = true;
		radioButtonFrench.CheckedChanged += radioButtonFrench_CheckedChanged;
		componentResourceManager.ApplyResources(radioButtonUkrainian, "radioButton3");
		radioButtonUkrainian.Name = "radioButton3";
		radioButtonUkrainian.TabStop = true;
		radioButtonUkrainian.UseVisualStyleBackColor = true;
		radioButtonUkrainian.CheckedChanged += radioButtonUkrainian_CheckedChanged;
		componentResourceManager.ApplyResources(this, "$this");
		AutoScaleMode = AutoScaleMode.Font;
		Controls.Add(groupBoxLanguages);
		Controls.Add(buttonOK);
		Name = "ChooseLanguage";
		groupBoxLanguages.ResumeLayout(false);
		groupBoxLanguages.PerformLayout();
		ResumeLayout(false);
	}
}
