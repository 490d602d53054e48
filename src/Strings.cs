using System;
using System.Collections;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

namespace AppScanUpdates
{
	/// <summary>
	/// Strings Summary
	/// Provides access to the language-dependant string resources
	/// </summary>
	public class Strings
	{
		/// <summary>
		/// The shortcut table maps each Shortcut member name to its value. A resource string such
		/// as "CtrlO" can then be turned into a menu shortcut.
		/// </summary>
		public Strings()
		{
			// get the local executable assembly and resource manager
			localResourceManager = new ResourceManager("AppScanUpdates.Strings", System.Reflection.Assembly.GetExecutingAssembly());
			// lookup cache
			cache = new Hashtable();
			// initializa the shortcut table with the name/shortcut value pairs
			Type t = typeof(System.Windows.Forms.Shortcut);
			FieldInfo[] fi = t.GetFields(BindingFlags.Static | BindingFlags.Public);
			shortcutTable = new Hashtable();
			foreach (FieldInfo ft in fi)
			{
				// The argument is ignored for static fields. Enum member names are unique, so Add
				// never meets a duplicate key.
				shortcutTable.Add(ft.Name, ft.GetValue(System.Windows.Forms.Shortcut.None));
			}

		}

		#region Public members
		private static object stringsInstanceLock = new object();

		// singleton pattern (thread-safe)
		public static Strings Instance
		{
			get
			{
				lock(stringsInstanceLock)
				{
					if (stringsInstance==null)
					{
						stringsInstance = new Strings();
					}	
					return stringsInstance;
				}
			}
		}

		// returns a string resource based on its key
		public string GetString(string resourceId)
		{
			// Missing keys are cached too. A resource that is absent is looked up once and then
			// always returns "<null>".
			if (cache.ContainsKey(resourceId))
			{
				return (string)cache[resourceId];
			}
			string resourceText = localResourceManager.GetString(resourceId);

			if (resourceText == null)
			{
				// GetString never returns null. A missing key shows the literal "<null>" as
				// display text.
				resourceText = "<null>";
			}
			cache[resourceId] = resourceText;
			return resourceText;				
		}

		// sets the strings for a form
		public void SetFormStrings(Form form)
		{
			if (form != null)
			{
				// Form text, control names and tags act as resource keys and are overwritten with
				// translated text. Calling this twice on one form would look up translated text as
				// keys.
				form.Text = GetString(form.Text);
				// iterate through all the controls on the form
				foreach (Control c in form.Controls)
				{
					// The form name becomes the key prefix, as in "FormName.ControlName".
					IterateOverControls(form.Name, c);
				}
				// set the strings for the form's main menu
				if (form.Menu != null)
				{
					for (int m = 0; m < form.Menu.MenuItems.Count; m++)
					{
						// loop through all the menu items
						IterateOverMenuItems(form.Menu.MenuItems[m]);
					}
				}
			}			
		}

		#region SetUserControlStrings()
		public void SetUserControlStrings(Control control)
		{
			if (control != null)
			{
				// iterate through all the controls on the form
				foreach (Control c in control.Controls)
				{
					IterateOverControls(control.Name, c);
				}
			}
		}
		#endregion

		#region SetMenuStrings
		public void SetMenuStrings(Menu menu)
		{
			if (menu != null)
			{
				for (int m = 0; m < menu.MenuItems.Count; m++)
				{
					// loop through all the menu items
					IterateOverMenuItems(menu.MenuItems[m]);
				}
			}
		}
		#endregion
		
		#region IterateOverMenuItems(MenuItem m)
		/// <summary>
		/// Child items are handled before the item itself, because the item's own Text is its key
		/// until it is replaced.
		/// </summary>
		private void IterateOverMenuItems(MenuItem menuItem)
		{
			for (int mi = 0; mi < menuItem.MenuItems.Count; mi++)
			{
				//if the menu item has children menu items, call this function on the child
				if (menuItem.MenuItems[mi].MenuItems.Count > 0)
				{
					IterateOverMenuItems(menuItem.MenuItems[mi]);
				}
				else //set the string and shortcut for the menu item
				{
					SetMenuItemString(menuItem.MenuItems[mi]);
				}
			}
			//set the string and shortcut for the menu item
			SetMenuItemString(menuItem);
		}
		#endregion


		#region SetMenuItemString(MenuItem menuItem)
		public void SetMenuItemString(MenuItem menuItem)
		{
			// don't overwrite separators... 
			if ((menuItem.Text != null) && (menuItem.Text != "-" ))
			{
				// get the shortcut string for the menu
				string msStr = GetString(menuItem.Text + ".Shortcut");
				if ((msStr != null) && (msStr.Length != 0))
				{
					// look the string up in the hashtable, and set the shortcut appropriately
					if (shortcutTable.ContainsKey(msStr))
					{
						menuItem.Shortcut = (Shortcut)shortcutTable[msStr];
						menuItem.ShowShortcut = true;
					}
					else
					{
						menuItem.Shortcut = System.Windows.Forms.Shortcut.None;
						menuItem.ShowShortcut = false;
					}
				}
				else
				{
					// no shortcut string defined for the item so just set the shortcut to none
					menuItem.Shortcut = System.Windows.Forms.Shortcut.None;
					menuItem.ShowShortcut = false;
				}
				// get the text string for the menu
				string mtStr = GetString(menuItem.Text);
				if ((mtStr != null) && (mtStr.Length > 0))
				{
					// set the text
					menuItem.Text = mtStr;
				}				
			}
		}
		#endregion
		#region IterateOverControls(string owner, Control control)
		// iterates recursively through the controls in a control
		// owner is the form the control belongs to
		private void IterateOverControls(string owner, Control control)
		{
			// Leaves are set directly. A control with children is set only as the last step of its
			// own recursive call, so each control is handled once.
			for (int i = 0; i < control.Controls.Count; i++)
			{
				if (control.Controls[i].Controls.Count > 0)
				{
					// if the control has children controls, call this function on the child control
					IterateOverControls(owner, control.Controls[i]);
				}
				else
				{
					// set the text of this control
					SetControlString(owner, control.Controls[i]);
				}
			}
			// reset the text of the parent control
			SetControlString(owner, control);
		}
		#endregion

		#region SetControlString(string owner, Control control)
		private void SetControlString(string owner, Control control)
		{
			// logic is based on the type of control
			string type = control.GetType().Name;
			
			// renders checkboxes and radio buttons (and groupboxe) with a flat style for XP/system default behavior
			
			if (type == "CheckBox")
			{
				((CheckBox)control).FlatStyle = FlatStyle.System;
			}
			if (type == "RadioButton")
			{
				((RadioButton)control).FlatStyle = FlatStyle.System;
			}
			if (type == "GroupBox")
			{
				((GroupBox)control).FlatStyle = FlatStyle.System;
			}
			// Buttons with an image keep their style and text.
			if (type == "Button")
			{
				if (((Button)control).Image == null)
				{
					((Button)control).FlatStyle = FlatStyle.System;
				}
			}
			

			// if its a list view, we need to loop through the column headers and list items and set the individual strings
			if (type == "ListView")
			{
				// convert the control to a ListView so we can access the Items and Columns properties
				ListView c = (ListView)control;
				
				// Sets the text for list items. The resource id of the string is kept in the
				// "Tag" property of the list item and looked up with GetString.
				for (int li = 0; li < c.Items.Count; li++)
				{
					if ((c.Items[li].Tag != null) && (c.Items[li].Tag.ToString().Length != 0))
					{
						// set the item's text
						c.Items[li].Text = GetString(c.Items[li].Tag.ToString());
					}
				}
				// set the list view column header strings
				for (int ch = 0; ch < c.Columns.Count; ch++)
				{
					// A "Global." header is a shared key. Any other header is prefixed, so column
					// "Name" in list "listFiles" on form "Main" uses "Main.listFiles.Name".
					if (c.Columns[ch].Text.StartsWith("Global."))
					{
						c.Columns[ch].Text = GetString(c.Columns[ch].Text);
					}
					else
					{
						// set the column header text
						c.Columns[ch].Text = GetString(owner + "." + c.Name + "." + c.Columns[ch].Text);
					}
				}
			}
			// if its a tool bar, loop through the tool bar buttons and set the tooltip text
			else if (type == "ToolBar")
			{
				// convert the control to toolbar so we can use the Buttons property
				ToolBar tb = (ToolBar)control;
				for (int b = 0; b < tb.Buttons.Count; b++)
				{
					if ((tb.Buttons[b].Tag != null) && (tb.Buttons[b].Tag.ToString().Length != 0))
					{
						// set the tooltip text
						tb.Buttons[b].ToolTipText = GetString(tb.Buttons[b].Tag.ToString());
					}
					// A button's Text is used as a key only when non-empty, so image-only buttons
					// keep their empty caption.
					if (tb.Buttons[b].Text.Length > 0 )
					{
						tb.Buttons[b].Text = GetString(owner + "." + tb.Name + "." + tb.Buttons[b].Text);
					}
				}
			}
			// if the control is a status bar, loop through the panels and set the text
			else if (type == "StatusBar")
			{
				// convert the control to a statusbar so we can use the Panels property
				StatusBar sb = (StatusBar)control;
				foreach (StatusBarPanel sbp in sb.Panels)
				{
					if (sbp.Text != null)
					{
						sbp.Text = GetString(sbp.Text); // set the panel's text
					}
				}
			}
			// if the control is a Textbox, and it has a tag set the text
			else if (type == "TextBox")
			{
				TextBox tb = (TextBox)control;
				// A TextBox without a Tag keeps its text. Any Tag value is used as the key.
				if (tb.Tag != null)
				{
					tb.Text = GetString(tb.Tag.ToString());
				}
			}
			// is it a push button and can it have text?
			else if (type == "Button")
			{
				// sets the text for buttons
				// if the button has a image, we assume its an .ico
				Button b = (Button)control;

				// is it a button that supports text
				if ( b.Image == null )
				{
					// see if it has an optional mapping to another resource string
					if ((b.Tag != null) && (b.Tag.ToString().Length != 0))
					{		
						// look up the resource value using the tag name
						b.Text = GetString(b.Tag.ToString());
						// if key map found, i.e. the button label string is referenced outside the button's name space.
					}
					else
					{
						// assume the name of the button is the key, and construct the entire
						// path so that most of the code can stay exactly the same.
						string fullKeyName = owner + "." + b.Name;
						// set the button text string
						b.Text = GetString(fullKeyName);
					}
				}
			}
			// sets the dropdowns
			else if (type == "ComboBox")
			{
				ComboBox cb = (ComboBox)control;
				
				// tag of "null" mens that they dont want this combobox processed...
				if ((cb.Tag != null) && ((string)cb.Tag == "null"))
				{
					return;
				}else{
					for (int i = 0; i < cb.Items.Count; i++)
					{
						// Non-string items, such as bound objects, are left untouched.
						if( cb.Items[i] is String)
						{
							// strip off characters that might have been added to aid resource files
							cb.Items[i] = cb.Items[i].ToString().TrimEnd('\t');
							if (cb.Items[i].ToString().StartsWith("Global."))
							{
								cb.Items[i] = GetString(cb.Items[i].ToString());					
							}
							else
							{
								// assume the name of the dropdown plus the item is the key, and construct the entire
								// path so that most of the code can stay exactly the same.
								cb.Items[i] = GetString(owner + "." + cb.Name + "." + cb.Items[i]);
							}
						}
					}
				}
			}
			// set the tabs
			else if (type == "TabPage")
			{
				TabPage tp = (TabPage)control;
				// see if an external mapping is provided
				if ((tp.Tag != null) && (tp.Tag.ToString() != "null"))
				{
					// look up the resource value using the tag name
					tp.Text = GetString(tp.Tag.ToString());
				}
				else
				{
					// assumes the complete name is the form name plus the Text value for the tab page
					tp.Text = GetString(owner + "." + tp.Text);
				}			
			}
			// dont do anything if its one of these last two (no way to set text)
			else if (
				(type == "DateTimePicker") ||
				(type == "NumericRangeTextBox"))
			{
				return;
			}
			else
			{
				// see if an external mapping is provided
				if ((control.Tag != null) && (control.Tag.ToString().Length != 0))
				{
					// A Tag of "null" leaves the text as designed. An empty Tag falls back to
					// "owner.Name".
					if (control.Tag.ToString() == "null")
					{
						return;
					}
					// look up the resource value using the tag name
					control.Text = GetString(control.Tag.ToString());
				}
				else
				{
					// assume the name of the control is the key, and construct the entire
					// path so that most of the code can stay exactly the same.
					string fullname = owner + "." + control.Name;	
					// set the text
					control.Text = GetString(fullname);
				}
			}
		}
		#endregion
		#endregion

		#region private members

		private static Strings stringsInstance;
		private ResourceManager localResourceManager;
		private Hashtable shortcutTable;
		private Hashtable cache;
		#endregion
	}

	
}
