/*
 * Hosts a six-step install wizard in which each page is built around one shared InstallerConfig
 * and shown by index in PageContent. Next validates the current page, calls its OnNavigatedFrom,
 * then shows the following page, while Back skips validation. Every navigation repaints the step
 * dots, labels and connectors and recomputes the buttons, and a page's ValidationChanged event
 * triggers the button refresh again. On the last page, Next starts the install, and the
 * InstallPage's start and finish events lock the buttons and then turn Next into Close.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Boost.Installer.Interfaces;
using Boost.Installer.Models;
using Boost.Installer.Pages;

namespace Boost.Installer;

public partial class MainWindow : Window
{
    private static readonly SolidColorBrush PendingBrush = new(Color.FromRgb(209, 213, 219));
    private static readonly SolidColorBrush ActiveBrush = new(Color.FromRgb(124, 58, 237));
    private static readonly SolidColorBrush CompletedBrush = new(Color.FromRgb(16, 185, 129));
    private static readonly SolidColorBrush MutedTextBrush = new(Color.FromRgb(156, 163, 175));
    private static readonly SolidColorBrush PrimaryTextBrush = new(Color.FromRgb(31, 41, 55));

    /// <summary>
    /// One config object is passed to every page constructor, so values entered on earlier pages
    /// are what the install page and the services later read.
    /// </summary>
    private readonly InstallerConfig _config = new();
    private readonly List<UserControl> _pages = [];
    /// <summary>
    /// The sizes 6 and 5 are fixed and match the hard-coded loop bounds in UpdateStepIndicator, so
    /// the page count, these arrays, the XAML elements and those loops must change together.
    /// </summary>
    private readonly Border[] _stepDots = new Border[6];
    private readonly TextBlock[] _stepDotTexts = new TextBlock[6];
    private readonly TextBlock[] _stepLabels = new TextBlock[6];
    private readonly Border[] _connectors = new Border[5];
    private int _currentStep;
    /// <summary>
    /// Once set, Next and the window's close button close without confirmation.
    /// </summary>
    private bool _installComplete;

    /// <summary>
    /// InitializeComponent must run first because the step elements copied into the arrays are null
    /// until the XAML loads, and pages must exist before NavigateToStep(0).
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        InitializeStepIndicators();
        InitializePages();
        NavigateToStep(0);
    }

    private void InitializeStepIndicators()
    {
        _stepDots[0] = StepDot0;
        _stepDots[1] = StepDot1;
        _stepDots[2] = StepDot2;
        _stepDots[3] = StepDot3;
        _stepDots[4] = StepDot4;
        _stepDots[5] = StepDot5;

        _stepDotTexts[0] = StepDotText0;
        _stepDotTexts[1] = StepDotText1;
        _stepDotTexts[2] = StepDotText2;
        _stepDotTexts[3] = StepDotText3;
        _stepDotTexts[4] = StepDotText4;
        _stepDotTexts[5] = StepDotText5;

        _stepLabels[0] = StepLabel0;
        _stepLabels[1] = StepLabel1;
        _stepLabels[2] = StepLabel2;
        _stepLabels[3] = StepLabel3;
        _stepLabels[4] = StepLabel4;
        _stepLabels[5] = StepLabel5;

        _connectors[0] = Connector01;
        _connectors[1] = Connector12;
        _connectors[2] = Connector23;
        _connectors[3] = Connector34;
        _connectors[4] = Connector45;
    }

    /// <summary>
    /// The order of the adds is the step order, and the install page must stay last because
    /// NavigateNext treats the last index as the install step.
    /// </summary>
    private void InitializePages()
    {
        _pages.Add(new EulaPage(_config));
        _pages.Add(new DirectoryPage(_config));
        _pages.Add(new DeploymentPage(_config));
        _pages.Add(new SqlServerPage(_config));
        _pages.Add(new DatabasePage(_config));

        var installPage = new InstallPage(_config);
        installPage.InstallStarted += (_, _) => SetInstallMode(true);
        installPage.InstallFinished += (_, _) => SetInstallMode(false);
        _pages.Add(installPage);

        foreach (var page in _pages)
            SubscribeValidationChanged(page);
    }

    /// <summary>
    /// An out-of-range index is ignored, the validation subscription moves from the old page to the
    /// new one, and the new page is shown right away only if it is the current step.
    /// </summary>
    public void ReplacePage(int index, UserControl page)
    {
        if (index < 0 || index >= _pages.Count) return;
        UnsubscribeValidationChanged(_pages[index]);
        _pages[index] = page;
        SubscribeValidationChanged(page);
        if (_currentStep == index) NavigateToStep(index);
    }

    /// <summary>
    /// An out-of-range step is silently ignored, so callers need no bounds check.
    /// </summary>
    private void NavigateToStep(int step)
    {
        if (step < 0 || step >= _pages.Count) return;

        _currentStep = step;
        PageContent.Content = _pages[step];

        // Only pages implementing IInstallerPage get navigation callbacks or validation.
        if (_pages[step] is IInstallerPage navPage)
            navPage.OnNavigatedTo();

        UpdateStepIndicator();
        UpdateButtonStates();
    }

    private void NavigateNext()
    {
        if (_installComplete) { Close(); return; }

        // Install page
        if (_currentStep == _pages.Count - 1)
        {
            // Next never moves past the last page; it starts the install, and the button state
            // then changes through the InstallStarted and InstallFinished events.
            if (_pages[_currentStep] is InstallPage installPage)
                installPage.StartInstallation();
            return;
        }

        // Validate current page
        if (_pages[_currentStep] is IInstallerPage current && !current.Validate())
            return;

        // OnNavigatedFrom runs only after validation passed, so a page that blocks Next is never
        // told it was left.
        if (_pages[_currentStep] is IInstallerPage leaving)
            leaving.OnNavigatedFrom();

        NavigateToStep(_currentStep + 1);
    }

    private void NavigateBack()
    {
        // Back does no validation, so a half-filled page can be left backwards.
        if (_currentStep <= 0) return;
        if (_pages[_currentStep] is IInstallerPage leaving)
            leaving.OnNavigatedFrom();
        NavigateToStep(_currentStep - 1);
    }

    private void UpdateStepIndicator()
    {
        // With _currentStep 2, dots 0 and 1 turn completed with a check mark, dot 2 is active and
        // shows 3, dots 3 to 5 stay pending, labels 0 to 2 use the primary text colour, and
        // connectors 0 and 1 are completed.
        for (int i = 0; i < 6; i++)
        {
            bool completed = i < _currentStep;
            bool active = i == _currentStep;

            _stepDots[i].Background = completed ? CompletedBrush : active ? ActiveBrush : PendingBrush;
            _stepDotTexts[i].Text = completed ? "\u2713" : (i + 1).ToString();
            _stepLabels[i].Foreground = i <= _currentStep ? PrimaryTextBrush : MutedTextBrush;
        }

        for (int i = 0; i < 5; i++)
            _connectors[i].Background = i < _currentStep ? CompletedBrush : PendingBrush;
    }

    private void UpdateButtonStates()
    {
        BackButton.Visibility = _currentStep > 0 ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Content = _currentStep == _pages.Count - 1 ? "Install" : "Next";
        // Validate is called on every refresh, including each ValidationChanged event, so it is
        // used here as a check and not only when Next is pressed.
        NextButton.IsEnabled = _pages[_currentStep] is not IInstallerPage page || page.Validate();
    }

    /// <summary>
    /// While installing, all three buttons are disabled; on finish, Next becomes an enabled Close,
    /// Back and Cancel are hidden, and the completion flag is set.
    /// </summary>
    private void SetInstallMode(bool installing)
    {
        BackButton.IsEnabled = !installing;
        CancelButton.IsEnabled = !installing;

        if (!installing)
        {
            NextButton.Content = "Close";
            NextButton.IsEnabled = true;
            BackButton.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
            _installComplete = true;
        }
        else
        {
            NextButton.IsEnabled = false;
            NextButton.Content = "Installing...";
        }
    }

    private void SubscribeValidationChanged(UserControl page)
    {
        if (page is IInstallerPage navPage)
            navPage.ValidationChanged += OnPageValidationChanged;
    }

    private void UnsubscribeValidationChanged(UserControl page)
    {
        if (page is IInstallerPage navPage)
            navPage.ValidationChanged -= OnPageValidationChanged;
    }

    private void OnPageValidationChanged(object? sender, System.EventArgs e)
    {
        UpdateButtonStates();
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        NavigateNext();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        NavigateBack();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Are you sure you want to cancel the installation?",
            "Cancel Installation",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
            Close();
    }

    /// <summary>
    /// Before the install completes, closing the window goes through the same Yes/No confirmation
    /// as Cancel.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_installComplete)
            Close();
        else
            CancelButton_Click(sender, e);
    }
}
