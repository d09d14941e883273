/*
 * Three fixed instances, compared by reference, name why label receiving stopped; the private
 * constructor allows no others.
 */
using System;

namespace Norlalor.LabelPrinterDesktop.Core.Server.LabelFetching;

public class LabelReceivingStoppedEventArgs : EventArgs
{
    private LabelReceivingStoppedEventArgs()
    {
    }
    
    public static readonly LabelReceivingStoppedEventArgs Gracefully = new();
    public static readonly LabelReceivingStoppedEventArgs AuthTokenRejected = new();
    public static readonly LabelReceivingStoppedEventArgs UnhandledException = new();
}
