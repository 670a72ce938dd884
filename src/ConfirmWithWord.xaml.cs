/*
 * Shows a confirmation dialog that accepts only when the user types a given word exactly. The
 * constructor stores the word before building the message, because the message quotes it. Each
 * change to the entered text recomputes ConfirmationCorrect, and the Confirm handler checks the
 * match again before closing with a true result.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.ApplicationInsights;

namespace NVXTool
{
  /// <summary>
  /// Interaction logic for ConfirmWithWord.xaml
  /// </summary>
  public partial class ConfirmWithWord : Window, INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;
    protected virtual void RaisePropertyChanged([CallerMemberName]string PropertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
    }

    public ConfirmWithWord(string message, string confirmationWord)
    {
      InitializeComponent();
      this.ConfirmationWord = confirmationWord;
      this.Message = message + "\r\n\r\nTo confirm type " + this.ConfirmationWord + " in the box below.";
    }

    private string _Message;
    public string Message
    {
      get { return _Message; }
      set
      {
        _Message = value;
        RaisePropertyChanged();
      }
    }


    private string _ConfirmationWord;
    public string ConfirmationWord
    {
      get { return _ConfirmationWord; }
      set
      {
        _ConfirmationWord = value;
        RaisePropertyChanged();
      }
    }


    private string _ConfirmationEntered;
    public string ConfirmationEntered
    {
      get { return _ConfirmationEntered; }
      set
      {
        _ConfirmationEntered = value;
        // The string comparison is ordinal and case-sensitive, so "Delete" against "DELETE" stays
        // false. The flag is updated before this property raises its own notification.
        ConfirmationCorrect = (ConfirmationEntered == ConfirmationWord);
        RaisePropertyChanged();
      }
    }

    private bool _ConfirmationCorrect;
    public bool ConfirmationCorrect
    {
      get { return _ConfirmationCorrect; }
      // With a private setter, only a change to the entered text can move this flag.
      private set
      {
        _ConfirmationCorrect = value;
        RaisePropertyChanged();
      }
    }

    private void Confirm_OnClick(object sender, RoutedEventArgs e)
    {
      // On a mismatch nothing happens, so the dialog stays open with no result set.
      if (this.ConfirmationEntered == this.ConfirmationWord)
      {
        this.DialogResult = true;
        this.Close();
      }
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
      this.DialogResult = false;
      this.Close();
    }

  }
}
