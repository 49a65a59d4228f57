/*
 * Looks up, in the Active Directory domain the machine belongs to, the mailboxes a user may send
 * for, and returns them as a list of addresses. GetDelegateAccounts finds the user by mail address
 * and resolves each distinguished name in that user's msExchDelegateListBL through
 * ResolveDNToEmail. It then runs a second search for users whose publicDelegates names this user.
 * Every value put into an LDAP filter passes through EscapeLdapSearchFilter first. Failures are
 * logged and become an empty or partial list rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;

namespace Belmetra.Client.Operations
{
    /// <summary>
    /// Holds no state: each call opens its own domain, directory entry and searchers and disposes
    /// them before returning, so calls share nothing.
    /// </summary>
    public static class ADDelegateResolver
    {
        /// <summary>
        /// Queries Active Directory to find delegates who have send permissions for the specified email address.
        /// This converts the Distinguished Name references in msExchDelegateListBL to email addresses.
        /// </summary>
        /// <param name="userEmail">The email address to query delegates for</param>
        /// <returns>List of delegate email addresses</returns>
        public static List<string> GetDelegateAccounts(string userEmail)
        {
            var delegates = new List<string>();

            // Empty input returns the empty list at once, without contacting the directory.
            if (string.IsNullOrEmpty(userEmail))
            {
                Logger.Info("GetDelegateAccounts: userEmail is null or empty");
                return delegates;
            }

            Logger.Info($"========== GetDelegateAccounts START for {userEmail} ==========");

            // The outer catch turns any unexpected directory error into an error log, and entries
            // already added stay in the list that is returned.
            try
            {
                // Get the current Windows domain
                Domain? domain = null;
                // Domain lookup has its own try. A machine outside a domain, or any other failure
                // here, returns an empty list with an info-level log instead of going to the outer
                // catch.
                try
                {
                    domain = Domain.GetCurrentDomain();
                    Logger.Info($"GetDelegateAccounts: Connected to domain: {domain.Name}");
                }
                catch (ActiveDirectoryObjectNotFoundException)
                {
                    Logger.Info("GetDelegateAccounts: Not connected to a domain - delegate discovery unavailable");
                    return delegates;
                }
                catch (Exception ex)
                {
                    Logger.Info("GetDelegateAccounts: Error getting current domain - delegate discovery unavailable", ex);
                    return delegates;
                }

                // The domain and its root entry are disposed when this block ends. searchRoot is
                // used by the user search, every ResolveDNToEmail call and the publicDelegates
                // search, so it must outlive all three.
                using (domain)
                using (DirectoryEntry? searchRoot = domain.GetDirectoryEntry())
                {
                    if (searchRoot == null)
                    {
                        Logger.Info("GetDelegateAccounts: searchRoot is null - cannot query AD");
                        return delegates;
                    }

                    Logger.Info($"GetDelegateAccounts: Search root DN: {searchRoot.Path}");

                    string? userDN = null;

                    // First, find the user's Distinguished Name
                    using (var searcher = new DirectorySearcher(searchRoot))
                    {
                        // Escaping the address makes characters such as * or ( match literally; an
                        // unescaped * would turn the exact mail match into a wildcard match.
                        searcher.Filter = $"(&(objectCategory=person)(objectClass=user)(mail={EscapeLdapSearchFilter(userEmail)}))";
                        searcher.PropertiesToLoad.Add("msExchDelegateListBL");
                        searcher.PropertiesToLoad.Add("distinguishedName");
                        searcher.PropertiesToLoad.Add("samAccountName");
                        searcher.PageSize = 1000;
                        searcher.SizeLimit = 1; // Limit to first match for performance

                        Logger.Info($"GetDelegateAccounts: Searching AD with filter: {searcher.Filter}");

                        // FindOne returns null when nothing matches, which ends the method with an
                        // empty list; if several users share the address, only the one result
                        // returned is used.
                        var result = searcher.FindOne();

                        if (result == null)
                        {
                            Logger.Info($"GetDelegateAccounts: User NOT FOUND in AD for email: {userEmail}");
                            return delegates;
                        }

                        // Get user's distinguished name
                        userDN = result.Properties.Contains("distinguishedName") 
                            ? result.Properties["distinguishedName"][0].ToString() 
                            : null;

                        // userDN, read just above, stays null if the result lacks
                        // distinguishedName, and that skips the publicDelegates search further
                        // down; samAccountName here only feeds the log.
                        var samAccountName = result.Properties.Contains("samAccountName") 
                            ? result.Properties["samAccountName"][0].ToString() 
                            : "N/A";

                        Logger.Info($"GetDelegateAccounts: FOUND user in AD:");
                        Logger.Info($"  - Email: {userEmail}");
                        Logger.Info($"  - Distinguished Name: {userDN ?? "N/A"}");
                        Logger.Info($"  - SAM Account Name: {samAccountName}");

                        // Check for msExchDelegateListBL attribute
                        // Its values are distinguished names
                        if (result.Properties.Contains("msExchDelegateListBL"))
                        {
                            // Each value is resolved with its own directory query, so a list of n
                            // entries costs n extra searches.
                            var delegateDNs = result.Properties["msExchDelegateListBL"];
                            Logger.Info($"GetDelegateAccounts: Found msExchDelegateListBL attribute with {delegateDNs.Count} entries");

                            int delegateIndex = 1;
                            foreach (string delegateDN in delegateDNs)
                            {
                                Logger.Info($"GetDelegateAccounts: Processing msExchDelegateListBL entry #{delegateIndex}: {delegateDN}");
                                // Errors while resolving one entry are caught inside the loop, so
                                // the remaining entries are still processed.
                                try
                                {
                                    // Resolve the delegate's distinguished name to their email address
                                    string? delegateEmail = ResolveDNToEmail(searchRoot, delegateDN);
                                    
                                    // A null or empty result means the DN matched no object, the
                                    // object has neither mail nor userPrincipalName, or resolution
                                    // failed; the entry is logged and skipped.
                                    if (!string.IsNullOrEmpty(delegateEmail))
                                    {
                                        if (!delegates.Contains(delegateEmail))
                                        {
                                            delegates.Add(delegateEmail);
                                            Logger.Info($"GetDelegateAccounts: ✓ Successfully added delegate: {delegateEmail}");
                                        }
                                        else
                                        {
                                            Logger.Info($"GetDelegateAccounts: ✗ Duplicate, skipping: {delegateEmail}");
                                        }
                                    }
                                    else
                                    {
                                        Logger.Info($"GetDelegateAccounts: ✗ Could not resolve DN to email: {delegateDN}");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error($"GetDelegateAccounts: ✗ Error resolving delegate DN: {delegateDN}", ex);
                                }
                                delegateIndex++;
                            }
                        }
                        else
                        {
                            Logger.Info("GetDelegateAccounts: No msExchDelegateListBL attribute found on user object");
                        }
                    }

                    // Also check for "Send on Behalf Of" permissions (publicDelegates in Exchange)
                    // This is a publicDelegates attribute that contains distinguished names of users with "Send On Behalf Of" permissions
                    if (userDN != null)
                    {
                        // This search runs in the other direction: it finds every user whose
                        // publicDelegates lists this user's DN. It can return many entries, so it
                        // uses FindAll with paging rather than FindOne.
                        using (var searcher = new DirectorySearcher(searchRoot))
                        {
                            // The DN is escaped like the email; for example, a DN containing
                            // "Smith\, John" appears in the filter as "Smith\5c, John".
                            string escapedUserDN = EscapeLdapSearchFilter(userDN);
                            searcher.Filter = $"(&(objectCategory=person)(objectClass=user)(publicDelegates={escapedUserDN}))";
                            searcher.PropertiesToLoad.Add("mail");
                            searcher.PropertiesToLoad.Add("userPrincipalName");
                            searcher.PageSize = 1000;

                            Logger.Info($"GetDelegateAccounts: Searching for publicDelegates with filter: {searcher.Filter}");

                            using var results = searcher.FindAll();
                            Logger.Info($"GetDelegateAccounts: Found {results.Count} mailbox(es) with publicDelegates containing this user");

                            foreach (SearchResult result in results)
                            {
                                string? emailAddress = result.Properties.Contains("mail") && result.Properties["mail"].Count > 0
                                    ? result.Properties["mail"][0].ToString()
                                    : null;

                                string? upn = result.Properties.Contains("userPrincipalName") && result.Properties["userPrincipalName"].Count > 0
                                    ? result.Properties["userPrincipalName"][0].ToString()
                                    : null;

                                // mail wins over userPrincipalName, the same preference as
                                // ResolveDNToEmail. A result with neither is skipped without a log
                                // line, unlike the first loop, which logs it.
                                string? address = emailAddress ?? upn;
                                if (!string.IsNullOrEmpty(address))
                                {
                                    if (!delegates.Contains(address))
                                    {
                                        delegates.Add(address);
                                        Logger.Info($"GetDelegateAccounts: ✓ Successfully added Send-On-Behalf-Of mailbox: {address}");
                                    }
                                    else
                                    {
                                        Logger.Info($"GetDelegateAccounts: ✗ Duplicate, skipping: {address}");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"GetDelegateAccounts: Fatal error querying AD for {userEmail}", ex);
            }

            // Every path that gets past the early returns ends here, including after a caught
            // fatal error, so callers cannot tell "no delegates" from "lookup failed" except
            // through the log.
            Logger.Info($"========== GetDelegateAccounts END: Returning {delegates.Count} delegate(s) for {userEmail} ==========");
            if (delegates.Count > 0)
            {
                Logger.Info($"Delegates found: {string.Join(", ", delegates)}");
            }
            return delegates;
        }

        /// <summary>
        /// Resolves a Distinguished Name (DN) to an email address by querying AD
        /// </summary>
        /// <param name="searchRoot">The root directory entry for searching</param>
        /// <param name="distinguishedName">The DN to resolve</param>
        /// <returns>The email address associated with the DN, or null if not found</returns>
        private static string? ResolveDNToEmail(DirectoryEntry searchRoot, string distinguishedName)
        {
            // Returns null for an empty DN, for no matching object, for an object with neither
            // mail nor userPrincipalName, and for any directory error, which is logged instead of
            // thrown.
            if (string.IsNullOrEmpty(distinguishedName))
            {
                Logger.Info("ResolveDNToEmail: DN is null or empty");
                return null;
            }

            Logger.Info($"ResolveDNToEmail: Resolving DN: {distinguishedName}");

            try
            {
                // A new searcher is built per DN against the caller's searchRoot, which stays
                // owned and disposed by the caller.
                using (var searcher = new DirectorySearcher(searchRoot))
                {
                    // Escape special LDAP characters in the DN
                    string escapedDN = EscapeLdapSearchFilter(distinguishedName);
                    // An equality filter on distinguishedName matches at most the one object with
                    // that DN anywhere under searchRoot.
                    searcher.Filter = $"(distinguishedName={escapedDN})";
                    searcher.PropertiesToLoad.Add("mail");
                    searcher.PropertiesToLoad.Add("userPrincipalName");
                    searcher.PropertiesToLoad.Add("samAccountName");
                    searcher.PropertiesToLoad.Add("cn");
                    searcher.SizeLimit = 1; // Only need one result

                    Logger.Info($"ResolveDNToEmail: LDAP filter: {searcher.Filter}");

                    var result = searcher.FindOne();

                    if (result != null)
                    {
                        // cn and samAccountName are loaded only for logging, and "N/A" marks a
                        // missing value.
                        var cn = result.Properties.Contains("cn") && result.Properties["cn"].Count > 0 
                            ? result.Properties["cn"][0].ToString() 
                            : "N/A";
                        var sam = result.Properties.Contains("samAccountName") && result.Properties["samAccountName"].Count > 0 
                            ? result.Properties["samAccountName"][0].ToString() 
                            : "N/A";
                        var mail = result.Properties.Contains("mail") && result.Properties["mail"].Count > 0
                            ? result.Properties["mail"][0].ToString()
                            : null;
                        var upn = result.Properties.Contains("userPrincipalName") && result.Properties["userPrincipalName"].Count > 0
                            ? result.Properties["userPrincipalName"][0].ToString()
                            : null;

                        Logger.Info($"ResolveDNToEmail: Found AD object:");
                        Logger.Info($"  - CN (Common Name): {cn}");
                        Logger.Info($"  - SAM Account Name: {sam}");
                        Logger.Info($"  - Mail: {mail ?? "NOT SET"}");
                        Logger.Info($"  - UserPrincipalName: {upn ?? "NOT SET"}");

                        // Prefer 'mail' attribute, fallback to 'userPrincipalName' if mail is not set
                        if (!string.IsNullOrEmpty(mail))
                        {
                            Logger.Info($"ResolveDNToEmail: ✓ Resolved to email (from 'mail' attribute): {mail}");
                            return mail;
                        }
                        else if (!string.IsNullOrEmpty(upn))
                        {
                            Logger.Info($"ResolveDNToEmail: ✓ Resolved to email (from 'userPrincipalName' attribute): {upn}");
                            return upn;
                        }
                        else
                        {
                            Logger.Info($"ResolveDNToEmail: ✗ Object found but has no email address (neither 'mail' nor 'userPrincipalName')");
                        }
                    }
                    else
                    {
                        Logger.Info($"ResolveDNToEmail: ✗ No AD object found with DN: {distinguishedName}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"ResolveDNToEmail: Error resolving DN {distinguishedName}", ex);
            }

            return null;
        }

        /// <summary>
        /// Escape special characters in LDAP search filters
        /// </summary>
        private static string EscapeLdapSearchFilter(string searchFilter)
        {
            // Null or empty input comes back unchanged.
            if (string.IsNullOrEmpty(searchFilter))
                return searchFilter;

            // The backslash is replaced first. If it were replaced later, it would re-escape the
            // backslashes the other replacements insert, turning "(" into "\5c28" instead of
            // "\28". Example: "a*b(c)" becomes "a\2ab\28c\29".
            return searchFilter
                .Replace("\\", "\\5c")
                .Replace("*", "\\2a")
                .Replace("(", "\\28")
                .Replace(")", "\\29")
                .Replace("\0", "\\00")
                .Replace("/", "\\2f");
        }
    }
}
