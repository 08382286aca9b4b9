/*
 * Drives an invisible text box that brings up the phone's soft keyboard, and lets a caller on
 * another thread poll the typed text and whether input has finished. Show records state under the
 * lock, then posts creation of a TextBox or PasswordBox wrapper to the UI dispatcher;
 * creatingInputBox covers the gap until that work runs. Text, IsActive and IsDone are read from
 * the caller's thread, while the change, lost-focus and Enter handlers write on the UI thread, so
 * every field access takes the same mutex. The box is removed on focus loss, on Enter in a
 * single-line box, or by Hide; only the first two set IsDone.
 */
namespace WinRTBridge
{
    using BridgeInterface;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    internal sealed class WP8Keyboard : IWP8Keyboard
    {
        /// <summary>
        /// Guards every field below. Both polling callers and the UI-thread handlers take it.
        /// </summary>
        private readonly object mutex = new object();
        private readonly DrawingSurfaceBackgroundGrid control;

        private InputBoxWrapper inputBox = null;
        private string text = string.Empty;
        private bool active = false;
        private bool done = false;
        /// <summary>
        /// True from Show until the dispatcher has created the box. During that window inputBox is
        /// still null even though a box is on its way.
        /// </summary>
        private bool creatingInputBox = false;

        public string Text 
        {
            get
            {
                lock (mutex)
                {
                    return text;
                }
            }

            // While a box exists or is pending, the value is cached now and pushed into the
            // control later on the UI thread. With no box, it is only cached.
            set
            {
                lock (mutex)
                {
                    if (inputBox != null || creatingInputBox)
                    {
                        text = value;
                        control.Dispatcher.BeginInvoke(() =>
                        {
                            lock (mutex)
                            {
                                // The box may already be removed by the time this runs; the value
                                // is then kept only in the cached text. Focusing again also moves
                                // a text box's caret to the end.
                                if (inputBox != null)
                                {
                                    inputBox.Text = value;
                                    inputBox.Focus();
                                }
                                else
                                {
                                    text = value;
                                }
                            }
                        });
                    }
                    else
                    {
                        text = value;
                    }
                }
            }
        }

        public bool IsActive
        {
            get
            {
                lock (mutex)
                {
                    return active;
                }
            }
        }

        public bool IsDone 
        {
            get
            {
                lock (mutex)
                {
                    return done;
                }
            }
        }

        /// <summary>
        /// Fails fast when the bridge's Control was never assigned, since every box is added to
        /// this grid's children.
        /// </summary>
        public WP8Keyboard(DrawingSurfaceBackgroundGrid control)
        {
            if (control == null)
                throw new ArgumentNullException("control", "UnityBridge.Control property is not initialized.");
            this.control = control;
        }

        public void Show(string text, WP8KeyboardType type, bool autocorrection, bool multiline, bool secure)
        {
            lock (mutex)
            {
                active = true;
                done = false;
                // Secure input always starts empty and ignores the caller's text, and null also
                // becomes empty. For example, Show("abc", ..., secure: true) leaves Text as "".
                this.text = (secure == false && text != null) ? text : string.Empty;
                creatingInputBox = true;
            }

            // Controls must be created on the UI thread, so creation is posted. The lambda reads
            // this.text when it runs, so a Text set in the meantime becomes the box's initial
            // value.
            control.Dispatcher.BeginInvoke(() =>
            {
                lock (mutex)
                {
                    // A Hide before this runs cancels the creation.
                    if (active == false)
                    {
                        creatingInputBox = false;
                        return;
                    }
                    // PasswordBoxWrapper ignores type, autocorrection and multiline.
                    if (secure)
                    {
                        inputBox = new PasswordBoxWrapper();
                    }
                    else
                    {
                        inputBox = new TextBoxWrapper(this.text, type, autocorrection, multiline);
                    }

                    inputBox.TextChanged += inputBox_TextChanged;

                    inputBox.Control.LostFocus += Control_LostFocus;
                    // Enter closes only single-line boxes. A multiline box has AcceptsReturn set,
                    // so Enter adds a new line there instead.
                    if (multiline == false)
                    {
                        inputBox.Control.KeyUp += Control_KeyUp;
                    }

                    control.Children.Add(inputBox.Control);
                    inputBox.Focus();
                    // Cleared only after the box is in the tree and focused, so a Text set before
                    // this point takes the pending-box path.
                    creatingInputBox = false;
                }
            });
        }

        /// <summary>
        /// Clears IsActive at once but leaves IsDone unchanged. The removal is posted to the box's
        /// own dispatcher and rechecks inputBox, because a lost-focus or Enter handler may have
        /// detached the box first.
        /// </summary>
        public void Hide()
        {
            lock (mutex)
            {
                active = false;
                if (inputBox != null)
                {
                    inputBox.Dispatcher.BeginInvoke(() =>
                    {
                        lock (mutex)
                        {
                            if (inputBox != null)
                            {
                                control.Children.Remove(inputBox.Control);
                                inputBox = null;
                            }
                        }
                    });
                }
            }
        }

        private void inputBox_TextChanged(object sender, string e)
        {
            lock (mutex)
            {
                text = e;
            }
        }

        /// <summary>
        /// Loss of focus by the current box counts as finished input: IsActive turns false, IsDone
        /// turns true, and the box is detached from the grid.
        /// </summary>
        private void Control_LostFocus(object sender, RoutedEventArgs e)
        {
            lock (mutex)
            {
                // A box replaced by a later Show only leaves the grid; the newer box keeps the input.
                if (inputBox != null && inputBox.Control != sender)
                {
                    control.Children.Remove((Control)sender);
                    return;
                }
                active = false;
                if (done == false)
                {
                    done = true;
                }
                control.Children.Remove((Control)sender);
                inputBox = null;
            }
        }

        /// <summary>
        /// Enter in a single-line box finishes input and detaches the box, but leaves IsActive
        /// unchanged.
        /// </summary>
        private void Control_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                lock (mutex)
                {
                    done = true;

                    control.Children.Remove(inputBox.Control);
                    inputBox = null;
                }
            }
        }

        /// <summary>
        /// Lets the keyboard code add, focus, read and remove either a TextBox or a PasswordBox
        /// through one type.
        /// </summary>
        private abstract class InputBoxWrapper
        {
            public event EventHandler<string> TextChanged;

            public abstract System.Windows.Controls.Control Control { get; }
            public System.Windows.Threading.Dispatcher Dispatcher { get { return Control.Dispatcher; } }
            public abstract string Text { get; set; }
            /// <summary>
            /// A zero scale makes the control draw at no size, so it stays invisible while still
            /// holding focus and taking keyboard input. Every wrapper shares this one instance.
            /// </summary>
            private static readonly System.Windows.Media.Transform transform = new System.Windows.Media.ScaleTransform() { ScaleX = 0, ScaleY = 0 };
            /// <summary>
            /// Must be called after the subclass assigns its control field, because Control reads
            /// that field.
            /// </summary>
            protected void Initialize()
            {
                Control.RenderTransform = transform;
            }
            protected void OnTextChanged(string text)
            {
                if (TextChanged != null)
                    TextChanged(this, text);
            }
            public abstract void Focus();
        }

        private sealed class TextBoxWrapper : InputBoxWrapper
        {
            private readonly TextBox control;
            public override System.Windows.Controls.Control Control { get { return control; } }
            public override string Text { get { return control.Text; } set { control.Text = value; } }

            /// <summary>
            /// type selects the input scope, which decides the soft keyboard layout. autocorrection
            /// matters only when type matches none of the listed cases.
            /// </summary>
            public TextBoxWrapper(string text, WP8KeyboardType type, bool autocorrection, bool multiline)
            {
                control = new TextBox();
                base.Initialize();
                this.control.Text = text;
                this.control.AcceptsReturn = multiline;
                this.control.TextWrapping = multiline ? System.Windows.TextWrapping.Wrap : System.Windows.TextWrapping.NoWrap;
                System.Windows.Input.InputScopeNameValue nameValue;
                switch (type)
                {
                    case WP8KeyboardType.EmailAddress:
                        nameValue = System.Windows.Input.InputScopeNameValue.EmailNameOrAddress;
                        break;
                    case WP8KeyboardType.NumbersAndPunctuation:
                        nameValue = System.Windows.Input.InputScopeNameValue.Formula;
                        break;
                    case WP8KeyboardType.NumberPad:
                        nameValue = System.Windows.Input.InputScopeNameValue.Number;
                        break;
                    case WP8KeyboardType.PhonePad:
                        nameValue = System.Windows.Input.InputScopeNameValue.TelephoneNumber;
                        break;
                    case WP8KeyboardType.NamePhonePad:
                        nameValue = System.Windows.Input.InputScopeNameValue.NameOrPhoneNumber;
                        break;
                    case WP8KeyboardType.Url:
                        nameValue = System.Windows.Input.InputScopeNameValue.Url;
                        break;
                    default:
                        // Uses the Text scope when autocorrection is requested, Default otherwise.
                        nameValue = autocorrection ? System.Windows.Input.InputScopeNameValue.Text : System.Windows.Input.InputScopeNameValue.Default;
                        break;
                }
                System.Windows.Input.InputScope inputScope = new System.Windows.Input.InputScope();
                inputScope.Names.Add(new System.Windows.Input.InputScopeName() { NameValue = nameValue });
                this.control.InputScope = inputScope;

                control.TextChanged += control_TextChanged;
            }

            public override void Focus()
            {
                control.Focus();
                // Places the caret after the last character with nothing selected; for "abc" that
                // is position 3.
                control.Select(control.Text.Length, 0);
            }


            private void control_TextChanged(object sender, TextChangedEventArgs e)
            {
                OnTextChanged(((TextBox)sender).Text);
            }
        }

        private sealed class PasswordBoxWrapper : InputBoxWrapper
        {
            private readonly PasswordBox control;
            public override System.Windows.Controls.Control Control { get { return control; } }
            public override string Text { get { return control.Password; } set { control.Password = value; } }

            /// <summary>
            /// Starts with an empty password, matching Show, which never passes text for secure
            /// input.
            /// </summary>
            public PasswordBoxWrapper()
            {
                control = new PasswordBox();
                base.Initialize();
                control.PasswordChanged += control_PasswordChanged;
            }

            public override void Focus()
            {
                control.Focus();
            }

            private void control_PasswordChanged(object sender, RoutedEventArgs e)
            {
                OnTextChanged(((PasswordBox)sender).Password);
            }
        }
    }
}
