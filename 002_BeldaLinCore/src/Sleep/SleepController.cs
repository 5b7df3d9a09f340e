using System.Security.Principal;
using BeldaLin.Core.GameLaunching;

namespace BeldaLin.Core.Sleep;
