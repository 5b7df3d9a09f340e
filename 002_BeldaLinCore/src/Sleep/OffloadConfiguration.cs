using System.Security.Cryptography;

namespace BeldaLin.Core.Sleep;
