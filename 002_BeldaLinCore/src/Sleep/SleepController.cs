using System.Security.Principal;

namespace BeldaLin.Core.Sleep;
