/*
 * A console program that drives one pass of the contact flow with real QuoteWerks and CRM objects.
 * It saves the CRM name and account, builds a CRMManager over a new settings object, gives it the
 * client for its CRM, checks the connection, takes the first contact found, prints its open deals
 * and addresses, and writes it into the quote as Sold To. Exit codes are 1 for bad arguments, 2
 * for a refused connection, 3 for no contact and 0 for success.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ActiveCampaignApi;
using SOLRINEX.PipedriveApi;
using SOLRINEX.VeldaTro;

namespace SOLRINEX.Example
{
    /// <summary>
    /// Plays the host's part: saves and loads the settings, connects, searches a contact, lists its
    /// deals and addresses and writes the contact into the quote as Sold To.
    /// Usage: Example.exe CRMName Account APIToken BaseURL SearchTerm
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("Usage: Example.exe CRMName Account APIToken BaseURL SearchTerm");
                return 1;
            }
            // GetAwaiter().GetResult() blocks until Run ends and rethrows its exception as it is,
            // not wrapped in an AggregateException.
            return Run(args[0], args[1], args[2], args[3], args[4]).GetAwaiter().GetResult();
        }

        private static async Task<int> Run(string crmName, string account, string apiToken, string baseUrl, string searchTerm)
        {
            QuoteWerks.Application qwApp = new QuoteWerks.Application();
            VeldaTroSettings settings = new VeldaTroSettings(qwApp);
            settings.CRMName = crmName;
            settings.Account = account;
            // Saving comes before the manager is built, and the manager gets its own
            // VeldaTroSettings over the same application rather than this instance.
            settings.Save();

            CRMManager crm = new CRMManager(new VeldaTroSettings(qwApp));
            // Any CRM other than ActiveCampaign gets the Pipedrive client.
            if (crm.CRM == CRMManager.ConnectedCRM.ActiveCampaign)
            {
                crm.ActiveCampaignClient = new ActiveCampaignClient(apiToken, baseUrl);
            }
            else
            {
                crm.PipedriveClient = new PipedriveClient(apiToken, baseUrl);
            }
            // A failed check ends the run with exit code 2 before any search.
            if (!await crm.ConnectionOK())
            {
                Console.WriteLine("Could not connect to " + crm.CRMName + ": the API token was refused.");
                return 2;
            }

            List<ContactSearchResult> hits = await crm.ContactSearch(searchTerm, LookupType.Contact, CancellationToken.None);
            if (hits.Count == 0)
            {
                Console.WriteLine("No contact found for \"" + searchTerm + "\".");
                return 3;
            }
            // Only the first hit is used; the others are ignored.
            ContactSearchResult contact = hits[0];
            Console.WriteLine("Contact: " + contact.ContactName + " (" + contact.CompanyName + ")");

            // Both the company and the contact id are passed; each open deal is printed on its own
            // line.
            foreach (DealOpportunity deal in await crm.GetDealsOpps(contact.CompanyId, contact.ContactId, CancellationToken.None))
            {
                Console.WriteLine("Open deal: " + deal.Id + " " + deal.Title + " " + deal.Value + " " + deal.Currency);
            }

            AddressGroups addressGroups = new AddressGroups(qwApp, crm);
            List<QWAddress> addresses = await crm.GetAllAddresses(contact.CompanyId, contact.ContactId, 0, addressGroups, CancellationToken.None);
            foreach (QWAddress address in addresses)
            {
                Console.WriteLine("Address (" + address.AddressType + "): " + string.Join(", ", address.Address1, address.City, address.State, address.PostalCode, address.Country));
            }

            QuoteWerksAddress quote = new QuoteWerksAddress(qwApp);
            quote.ContactSearchResult = contact;
            // With no address found, an empty QWAddress is used, so the quote is still updated.
            quote.QWAddress = addresses.Count > 0 ? addresses[0] : new QWAddress();
            AddressUpdateResults result = quote.Update(ContactType.SoldTo);
            Console.WriteLine("Quote updated: " + result.success);
            foreach (FieldUpdateResult field in result.results)
            {
                // Each changed field is read back from the quote header under its SoldTo name to
                // show what was written.
                Console.WriteLine("  SoldTo" + field.field + " = " + qwApp.DocFunctions.GetDocumentHeaderValue("SoldTo" + field.field));
            }
            return 0;
        }
    }
}
