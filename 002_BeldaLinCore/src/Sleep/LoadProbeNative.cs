namespace BeldaLin.Core.Sleep;
