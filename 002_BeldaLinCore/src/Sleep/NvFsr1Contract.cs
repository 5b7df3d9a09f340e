using System.Security.Cryptography;
using Microsoft.Win32;

namespace BeldaLin.Core.Sleep;
