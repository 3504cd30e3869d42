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

	private RadioButton radioButton1;

	private RadioButton radioButton2;

	private Button button1;

	private GroupBox groupBox1;

	private RadioButton radioButton3;

	private RadioButton radioButton9;

	private RadioButton radioButton8;

	private RadioButton radioButton7;

	private RadioButton radioButton6;

	private RadioButton radioButton5;

	private RadioButton radioButton4;

	private RadioButton radioButton10;

	private RadioButton radioButton12;

	private RadioButton radioButton11;

	public ChooseLanguage()
	{
		NewSetLanguage = LastSetLanguage;
		InitializeComponent();
		// If LastSetLanguage matches none of these cases, no button starts checked and the pending
		// choice keeps that value.
		switch (LastSetLanguage)
		{
		case ViewRangerLanguage.ENGLISH:
			radioButton1.Checked = true;
			break;
		case ViewRangerLanguage.HUNGARIAN:
			radioButton2.Checked = true;
			break;
		case ViewRangerLanguage.UKRAINIAN:
			radioButton3.Checked = true;
			break;
		case ViewRangerLanguage.FRENCH:
			radioButton4.Checked = true;
			break;
		case ViewRangerLanguage.GERMAN:
			radioButton5.Checked = true;
			break;
		case ViewRangerLanguage.RUSSIAN:
			radioButton6.Checked = true;
			break;
		case ViewRangerLanguage.SPANISH:
			radioButton7.Checked = true;
			break;
		case ViewRangerLanguage.CHINESE_MANDARIN:
			radioButton8.Checked = true;
			break;
		case ViewRangerLanguage.ITALIAN:
			radioButton9.Checked = true;
			break;
		case ViewRangerLanguage.BELARUSIAN:
			radioButton10.Checked = true;
			break;
		case ViewRangerLanguage.JAPANESE:
			// Button numbers do not follow language order: radioButton12 is Japanese and
			// radioButton11 is Traditional Chinese.
			radioButton12.Checked = true;
			break;
		case ViewRangerLanguage.CHINESE_TRADITIONAL:
			radioButton11.Checked = true;
			break;
		}
		IsInitialised = true;
	}

	/// <summary>
	/// CheckedChanged fires on both the button losing and gaining the check, so the Checked test
	/// keeps only the new selection. Switching from English to French fires this handler
	/// (unchecked, ignored) and the French one (recorded).
	/// </summary>
	private void radioButton1_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButton1.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.ENGLISH;
		}
	}

	private void radioButton2_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButton2.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.HUNGARIAN;
		}
	}

	private void radioButton3_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButton3.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.UKRAINIAN;
		}
	}

	private void radioButton4_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButton4.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.FRENCH;
		}
	}

	private void radioButton5_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButton5.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.GERMAN;
		}
	}

	private void radioButton6_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButton6.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.RUSSIAN;
		}
	}

	private void radioButton7_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButton7.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.SPANISH;
		}
	}

	private void radioButton8_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButton8.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.CHINESE_MANDARIN;
		}
	}

	private void radioButton9_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButton9.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.ITALIAN;
		}
	}

	private void radioButton10_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButton10.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.BELARUSIAN;
		}
	}

	private void radioButton12_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButton12.Checked && IsInitialised)
		{
			NewSetLanguage = ViewRangerLanguage.JAPANESE;
		}
	}

	private void radioButton11_CheckedChanged(object sender, EventArgs e)
	{
		if (radioButton11.Checked && IsInitialised)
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
	/// All twelve radio buttons sit inside groupBox1, so checking one unchecks the others; their
	/// texts and layout come from the form's resources.
	/// </summary>
	private void InitializeComponent()
	{
		ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(ChooseLanguage));
		radioButton1 = new RadioButton();
		radioButton2 = new RadioButton();
		button1 = new Button();
		groupBox1 = new GroupBox();
		radioButton12 = new RadioButton();
		radioButton11 = new RadioButton();
		radioButton10 = new RadioButton();
		radioButton9 = new RadioButton();
		radioButton8 = new RadioButton();
		radioButton7 = new RadioButton();
		radioButton6 = new RadioButton();
		radioButton5 = new RadioButton();
		radioButton4 = new RadioButton();
		radioButton3 = new RadioButton();
		((Control)(object)groupBox1).SuspendLayout();
		((Control)(object)this).SuspendLayout();
		componentResourceManager.ApplyResources(radioButton1, "radioButton1");
		((Control)(object)radioButton1).Name = "radioButton1";
		radioButton1.TabStop = true;
		((ButtonBase)radioButton1).UseVisualStyleBackColor = true;
		radioButton1.CheckedChanged += radioButton1_CheckedChanged;
		componentResourceManager.ApplyResources(radioButton2, "radioButton2");
		((Control)(object)radioButton2).Name = "radioButton2";
		radioButton2.TabStop = true;
		((ButtonBase)radioButton2).UseVisualStyleBackColor = true;
		radioButton2.CheckedChanged += radioButton2_CheckedChanged;
		componentResourceManager.ApplyResources(button1, "button1");
		((Control)(object)button1).Name = "button1";
		((ButtonBase)button1).UseVisualStyleBackColor = true;
		((Control)(object)button1).Click += buttonOK_Click;
		((Control)(object)groupBox1).Controls.Add((Control)(object)radioButton12);
		((Control)(object)groupBox1).Controls.Add((Control)(object)radioButton11);
		((Control)(object)groupBox1).Controls.Add((Control)(object)radioButton10);
		((Control)(object)groupBox1).Controls.Add((Control)(object)radioButton9);
		((Control)(object)groupBox1).Controls.Add((Control)(object)radioButton8);
		((Control)(object)groupBox1).Controls.Add((Control)(object)radioButton7);
		((Control)(object)groupBox1).Controls.Add((Control)(object)radioButton6);
		((Control)(object)groupBox1).Controls.Add((Control)(object)radioButton5);
		((Control)(object)groupBox1).Controls.Add((Control)(object)radioButton4);
		((Control)(object)groupBox1).Controls.Add((Control)(object)radioButton3);
		((Control)(object)groupBox1).Controls.Add((Control)(object)radioButton2);
		((Control)(object)groupBox1).Controls.Add((Control)(object)radioButton1);
		componentResourceManager.ApplyResources(groupBox1, "groupBox1");
		((Control)(object)groupBox1).Name = "groupBox1";
		groupBox1.TabStop = false;
		componentResourceManager.ApplyResources(radioButton12, "radioButton12");
		((Control)(object)radioButton12).Name = "radioButton12";
		radioButton12.TabStop = true;
		((ButtonBase)radioButton12).UseVisualStyleBackColor = true;
		radioButton12.CheckedChanged += radioButton12_CheckedChanged;
		componentResourceManager.ApplyResources(radioButton11, "radioButton11");
		((Control)(object)radioButton11).Name = "radioButton11";
		radioButton11.TabStop = true;
		((ButtonBase)radioButton11).UseVisualStyleBackColor = true;
		radioButton11.CheckedChanged += radioButton11_CheckedChanged;
		componentResourceManager.ApplyResources(radioButton10, "radioButton10");
		((Control)(object)radioButton10).Name = "radioButton10";
		radioButton10.TabStop = true;
		((ButtonBase)radioButton10).UseVisualStyleBackColor = true;
		radioButton10.CheckedChanged += radioButton10_CheckedChanged;
		componentResourceManager.ApplyResources(radioButton9, "radioButton9");
		((Control)(object)radioButton9).Name = "radioButton9";
		radioButton9.TabStop = true;
		((ButtonBase)radioButton9).UseVisualStyleBackColor = true;
		radioButton9.CheckedChanged += radioButton9_CheckedChanged;
		componentResourceManager.ApplyResources(radioButton8, "radioButton8");
		((Control)(object)radioButton8).Name = "radioButton8";
		radioButton8.TabStop = true;
		((ButtonBase)radioButton8).UseVisualStyleBackColor = true;
		radioButton8.CheckedChanged += radioButton8_CheckedChanged;
		componentResourceManager.ApplyResources(radioButton7, "radioButton7");
		((Control)(object)radioButton7).Name = "radioButton7";
		radioButton7.TabStop = true;
		((ButtonBase)radioButton7).UseVisualStyleBackColor = true;
		radioButton7.CheckedChanged += radioButton7_CheckedChanged;
		componentResourceManager.ApplyResources(radioButton6, "radioButton6");
		((Control)(object)radioButton6).Name = "radioButton6";
		radioButton6.TabStop = true;
		((ButtonBase)radioButton6).UseVisualStyleBackColor = true;
		radioButton6.CheckedChanged += radioButton6_CheckedChanged;
		componentResourceManager.ApplyResources(radioButton5, "radioButton5");
		((Control)(object)radioButton5).Name = "radioButton5";
		radioButton5.TabStop = true;
		((ButtonBase)radioButton5).UseVisualStyleBackColor = true;
		radioButton5.CheckedChanged += radioButton5_CheckedChanged;
		componentResourceManager.ApplyResources(radioButton4, "radioButton4");
		((Control)(object)radioButton4).Name = "radioButton4";
		radioButton4.TabStop = true;
		((ButtonBase)radioButton4).UseVisualStyleBackColor = true;
		radioButton4.CheckedChanged += radioButton4_CheckedChanged;
		componentResourceManager.ApplyResources(radioButton3, "radioButton3");
		((Control)(object)radioButton3).Name = "radioButton3";
		radioButton3.TabStop = true;
		((ButtonBase)radioButton3).UseVisualStyleBackColor = true;
		radioButton3.CheckedChanged += radioButton3_CheckedChanged;
		componentResourceManager.ApplyResources(this, "$this");
		((Form)(object)this).AutoScaleMode = AutoScaleMode.Font;
		((Control)(object)this).Controls.Add((Control)(object)groupBox1);
		((Control)(object)this).Controls.Add((Control)(object)button1);
		((Control)(object)this).Name = "ChooseLanguage";
		((Control)(object)groupBox1).ResumeLayout(false);
		((Control)(object)groupBox1).PerformLayout();
		((Control)(object)this).ResumeLayout(false);
	}
}
