using System.Management;

namespace BeldaLin.Core.Sleep;
