using System.IO.MemoryMappedFiles;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BeldaLin.Core.Sleep;
