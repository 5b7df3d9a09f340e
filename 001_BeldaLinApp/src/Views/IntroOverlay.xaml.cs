/*
 * Declares IntroPhase with three values; Running is the default zero value.
 */
using System.Windows;
using System.Windows.Controls;
using BeldaLin.App.Themes;

namespace BeldaLin.App.Views;

public enum IntroPhase { Running, Complete, Done }
