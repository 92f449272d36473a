// Stand-in for the Lightning library Donner and the Lightning node it talks to: not the library, not a node.
// Invoices are kept in memory and stay unpaid; nothing here moves money.
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Donner
{
    public static class LndHelper
    {
        public static string RemoveWhitespace(string input)
        {
            return Regex.Replace(input, @"\s+", "");
        }
    }

    public class Invoice
    {
        public int value;
        public string memo;
        public byte[] r_preimage;
        public byte[] r_hash;
        public string payment_request;
    }

    public class LndNode
    {
        public readonly ConcurrentDictionary<string, Invoice> invoices = new ConcurrentDictionary<string, Invoice>();

        // A new unpaid invoice: a random preimage, its SHA-256 payment hash, and a request that shows amount, hash and memo.
        public Invoice AddInvoice(int value, string memo)
        {
            Invoice invoice = new Invoice();
            invoice.value = value;
            invoice.memo = memo;
            invoice.r_preimage = RandomNumberGenerator.GetBytes(32);
            invoice.r_hash = SHA256.HashData(invoice.r_preimage);
            string hash = Convert.ToHexString(invoice.r_hash).ToLowerInvariant();
            invoice.payment_request = "lnstub" + value + "sat:" + hash + ":" + memo;
            invoices[hash] = invoice;
            return invoice;
        }
    }
}
