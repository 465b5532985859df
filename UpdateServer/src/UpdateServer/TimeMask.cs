using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UpdateServer
{
	/// <summary>
	/// Type 0 checks hours at positions 0–1 and minutes at 3; Type 1 checks a second time at 8–9
	/// and 17. The mask must match these positions.
	/// </summary>
	class TimeMask : TextBox
	{
		MaskedTextProvider _mprovider;
		private bool _stayInFocusUntilValid = true;
	    private bool _insertIsOn;
        /// <summary>
        /// Must match the Mask layout; any other value applies only the mask's own character
        /// checks.
        /// </summary>
        public int Type = 0;
	    public string Mask
	    {
            get { return _mprovider != null ? _mprovider.Mask : ""; }
			set
			{
				_mprovider = new MaskedTextProvider(value);
				Text = _mprovider.ToDisplayString();
			}
	    }

        public bool StayInFocusUntilValid { get { return _stayInFocusUntilValid; } set { _stayInFocusUntilValid = value; } }
        public bool NewTextIsOk { get { return _newTextIsOk; } set { _newTextIsOk = value; } }

        private bool _PreviousInsertState;
        private bool _newTextIsOk;

        private bool _ignoreSpace = true;
        public bool IgnoreSpace { get { return _ignoreSpace; } set { _ignoreSpace = value; } }

		#region Preventing tampering with the text
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // A selection longer than one character is collapsed and that key press is swallowed,
            // so typing cannot replace several mask positions at once.
            if (SelectionLength > 1)
            {
                SelectionLength = 0;
                e.Handled = true;
            }
            // Insert, Delete and Backspace are blocked so characters cannot be removed or shifted;
            // digits can only be typed over.
            if (e.Key == Key.Insert || e.Key == Key.Delete || e.Key == Key.Back || (e.Key == Key.Space && _ignoreSpace))
                e.Handled = true;
            
            base.OnPreviewKeyDown(e);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            MaskedTextResultHint hint;
            if (e.Text.Length == 1)
            {
                // For a non-digit this value is outside 0–9, but VerifyChar has already rejected
                // that character for a digit mask.
                int new_incoming_num = (e.Text[0] - '0');
                _newTextIsOk = _mprovider.VerifyChar(e.Text[0], CaretIndex, out hint);
                switch (Type)
                {
                    case 0:
                        switch (CaretIndex)
                        {
                            case 0: //часы первый символ
                                // Reads the current second hour digit: "2" is refused while it is
                                // a digit above 3, so 24–29 cannot appear; the prompt character is
                                // no digit. Text must already hold at least two characters.
                                int secondsymb = Text[1] - '0';
                                if(new_incoming_num>2) _newTextIsOk = false;
                                if (new_incoming_num == 2 && secondsymb > 3 && secondsymb <= 9)
                                    _newTextIsOk = false;
                                break;
                            case 1: //часы второй символ
                                int firstsymb = Text[0] - '0';
                                if (firstsymb == 2 && new_incoming_num > 3)
                                    _newTextIsOk = false;
                                break;
                            case 3: // минуты первый символ
                                // Minutes go from 00 to 59, so the tens digit is at most 5.
                                if (new_incoming_num > 5)
                                    _newTextIsOk = false;
                                break;
                        }
                        break;
                    case 1:
                        switch (CaretIndex)
                        {
                            case 8: //часы первый символ
                                int secondsymb = Text[9] - '0';
                                if(new_incoming_num>2) _newTextIsOk = false;
                                if (new_incoming_num == 2 && secondsymb > 3)
                                    _newTextIsOk = false;
                                break;
                            case 9: //часы второй символ
                                int firstsymb = Text[8] - '0';
                                if (firstsymb == 2 && new_incoming_num > 3)
                                    _newTextIsOk = false;
                                break;
                            case 17: // минуты первый символ
                                if (new_incoming_num > 5)
                                    _newTextIsOk = false;
                                break;
                        }
                        break;
                }
                
            }
            else
            {
                int testPosition;
                _newTextIsOk = _mprovider.VerifyString(e.Text, out testPosition, out hint);
            }
		    base.OnPreviewTextInput(e);
		}

        /*
         * Add a separator if the next position uses one.
         */
		protected override void OnTextInput(TextCompositionEventArgs e)
		{
			string oldText = Text; // save the old text
			if (NewTextIsOk)
			{ // if the TextInput is validated by _previewTextInput(e)...
				base.OnTextInput(e);

				// After the insert the whole text is checked again and rolled back if the mask no
				// longer accepts it.
				if (!_mprovider.VerifyString(Text)) // ... use the mask to see if it still validates ...
					Text = oldText; // ... and put it back to the way it was if it didn't 

				// Skips literal characters such as ':' so the next typed digit lands in an edit
				// position.
				while (!_mprovider.IsEditPosition(CaretIndex) && _mprovider.Length > CaretIndex)
					CaretIndex++;   // advance past the static character to the next available position
			}
			else
			{
				e.Handled = true; // else, ignore it
			}
		}

        // turn insert on
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);

            // Overwrite mode is switched on by a simulated Insert key on the first focus only;
            // this method sends the key even though OnPreviewKeyDown blocks Insert typed by the
            // user.
            if (!_insertIsOn)
            {
                PressKey(Key.Insert);
                _insertIsOn = true;
            }
        }
        #endregion

        /*
         * Do not lose focus unless the text validates.
        */
		protected override void OnPreviewLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			if (StayInFocusUntilValid)
			{
				_mprovider.Clear();          // strip mask of input characters ...
				_mprovider.Add(Text);        // ... then add current text to it, trigerring validation

                // Focus stays here until every required mask position is filled.
                if (!_mprovider.MaskFull)    // if not valid, prevent focus change
					e.Handled = true;
			}
			base.OnPreviewLostKeyboardFocus(e);
		}

		protected override void OnLostFocus(RoutedEventArgs e)
		{
			base.OnLostFocus(e);
			// turn insert off
            if (_PreviousInsertState != Keyboard.PrimaryDevice.IsKeyToggled(Key.Insert))
                PressKey(Key.Insert);
		}

		private void PressKey(Key key)
		{
			KeyEventArgs e = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, key);
			e.RoutedEvent = KeyDownEvent;
			InputManager.Current.ProcessInput(e);
		}
	}
}
