/*
 * Shares two settable static Uri fields on DataProcessing; both stay null until assigned.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using EinvoiceSignLib;
using Newtonsoft.Json;

namespace com.evtaro.einvoice.core
{
  public static partial class DataProcessing
  {
    public static Uri URL_UPDATE;
    public static Uri URL_DATA;
  }
}
