using System.Management;
using BeldaLin.Core.Logging;

namespace BeldaLin.Core.Sleep;
