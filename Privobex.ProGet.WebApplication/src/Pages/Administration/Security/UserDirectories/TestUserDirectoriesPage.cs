/*
 * A modal administration page for trying out user directories: the operator picks one directory or
 * all active ones, chooses a test type, fills in the inputs for it and posts back.
 * CreateChildControls builds every input, a hidden results div and one postback button per test
 * type, then defines local handlers that capture those controls. Each handler passes a lambda to
 * TestCommon. TestCommon resolves the directory through SetLogMessageEvent, routes that
 * directory's MessageLogged output into a StringBuilder, runs the lambda against the results div,
 * turns any exception into an error box, and then reveals the div. When all directories are
 * chosen, MultiUserDirectoriesShim stands in as a single UserDirectory that forwards each call to
 * WebSecurity's aggregate lookups.
 */
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.Web.Security;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Linq;
using System.Text;
using Li = Privobex.Web.Controls.SimpleHtml.Li;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories
{
    /// <summary>
    /// Only users allowed the Configuration secured task can open this page, and it is shown as a
    /// modal.
    /// </summary>
    [CanonicalUrl("/administration/security/test-user-directories")]
    [PageTitle("Test User Directories")]
    [SecuredTaskRequired(ProGetSecuredTask.Configuration)]
    [ModalPage]
    internal sealed class TestUserDirectoriesPage : ProGetSimplePage
    {
        /// <summary>
        /// Builds the page's address from its type through HttpArgumentProvider, so callers don't
        /// hard-code the canonical path.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<TestUserDirectoriesPage>();

        protected override void CreateChildControls()
        {
            // The cache is cleared before WebSecurity.UserDirectories is read below, so the
            // directory select is filled from data loaded after the reset.
            WebSecurity.ClearCache();

            this.MainContent.Add(
                InfoBox.Info("This tool allows you to test your current user directories functionality.")
            );

            // These option values are the same strings that each Hideable.ShowIf call and button
            // matches, so renaming one means changing every matching ShowIf.
            var ddlTestType = new Select(
                new Option("Login with user name and password", "login"),
                new Option("Load user by user name", "loadUser"),
                new Option("Load group by group name", "loadGroup"),
                new Option("Search for users", "searchUser"),
                new Option("Search for groups", "searchGroup")
            );

            // "0" is the value that SetLogMessageEvent reads as every active directory; every
            // other option carries a directory id as a string.
            var ddlUserDirectories = new Select(
                new Option("All Active Directories", "0"),
                WebSecurity.UserDirectories.Value.Select(d => new Option(d.Item1.UserDirectory_Name, d.Item1.UserDirectory_Id.ToString()))
            );

            var txtLoginUserName = new AhTextInput();
            var txtLoginPassword = new AhPasswordInput();
            var txtLoadUserName = new AhTextInput();
            var txtLoadUserGroupName = new AhTextInput();
            var txtLoadGroupName = new AhTextInput();
            var txtSearchUserName = new AhTextInput();
            var txtSearchGroupName = new AhTextInput();
            // Hidden until TestCommon sets Visible after a test runs; every handler writes its
            // output into this one div.
            var divSearchResults = new Div { Visible = false, ID = "ctlSearchResultsContainer" };

            // All inputs and buttons are always created and added, and ShowIf only toggles which
            // ones appear for the selected test type, so any handler can read its own fields on
            // postback.
            this.MainContent.Add(
                new SlimFormField("User Directory:", ddlUserDirectories),
                new SlimFormField("Test Type:", ddlTestType),

                new Hideable(
                    new Div(
                        new SlimFormField("User name:", txtLoginUserName),
                        new SlimFormField("Password:", txtLoginPassword)
                    )
                ) { Hideable.ShowIf(ddlTestType, "login") },

                new Hideable(
                    new Div(
                        new SlimFormField("User name:", txtLoadUserName),
                        new SlimFormField("Group name:", txtLoadUserGroupName)
                    )
                ) { Hideable.ShowIf(ddlTestType, "loadUser") },

                new Hideable(
                    new Div(
                        new SlimFormField("Group name:", txtLoadGroupName)
                    )
                ) { Hideable.ShowIf(ddlTestType, "loadGroup") },

                new Hideable(
                    new Div(
                        new SlimFormField("User name:", txtSearchUserName)
                    )
                ) { Hideable.ShowIf(ddlTestType, "searchUser") },

                new Hideable(
                    new Div(
                        new SlimFormField("Group name:", txtSearchGroupName)
                    )
                ) { Hideable.ShowIf(ddlTestType, "searchGroup") },

                divSearchResults,

                new ActionButtonContainer(
                    new Hideable(new PostBackButtonLink("Test Login", TestLogin)) { Hideable.ShowIf(ddlTestType, "login") },
                    new Hideable(new PostBackButtonLink("Load", TryLoadUser)) { Hideable.ShowIf(ddlTestType, "loadUser") },
                    new Hideable(new PostBackButtonLink("Load", TryLoadGroup)) { Hideable.ShowIf(ddlTestType, "loadGroup") },
                    new Hideable(new PostBackButtonLink("Search", TrySearchUsers)) { Hideable.ShowIf(ddlTestType, "searchUser") },
                    new Hideable(new PostBackButtonLink("Search", TrySearchGroups)) { Hideable.ShowIf(ddlTestType, "searchGroup") },
                    new CloseModalButtonLink()
                )
            );

            // Checks a user name and password against the resolved directory and shows either a
            // failure warning or the user's name, email and display name.
            void TestLogin()
            {
                TestCommon((log, userDirectory, results) =>
                {
                    // The password input is read through PasswordValue, while the user name uses
                    // Value like the other text inputs.
                    var user = userDirectory.TryGetAndValidateUser(txtLoginUserName.Value, txtLoginPassword.PasswordValue);
                    if (user == null)
                    {
                        results.Controls.Add(
                        InfoBox.Warning(
                            new P("User ", new Element("code", txtLoginUserName.Value), " login failed.")
                        )
                    );
                        return;
                    }

                    results.Controls.Add(
                        InfoBox.Success(
                            new P("User ", new Element("code", txtLoginUserName.Value), " found: "),
                            new Ul(
                                new Li("Name: ", user.Name ?? ""),
                                new Li("EmailAddress: ", user.EmailAddress ?? ""),
                                new Li("DisplayName: ", user.DisplayName ?? "")
                            )
                        )
                    );
                });

            }

            // Looks a user up by name without a password, shows their fields, and can then test
            // membership in one group.
            void TryLoadUser()
            {
                TestCommon((log, userDirectory, results) =>
                {
                    var user = userDirectory.TryGetUser(txtLoadUserName.Value);
                    if (user == null)
                    {
                        results.Controls.Add(
                        InfoBox.Warning(
                            new P("User ", new Element("code", txtLoadUserName.Value), " not found.")
                        )
                    );
                        return;
                    }

                    results.Controls.Add(
                        InfoBox.Success(
                            new P("User ", new Element("code", txtLoadUserName.Value), " found: "),
                            new Ul(
                                new Li("Name: ", user.Name ?? ""),
                                new Li("EmailAddress: ", user.EmailAddress ?? ""),
                                new Li("DisplayName: ", user.DisplayName ?? "")
                            )
                        )
                    );

                    // The membership check runs only when a group name was entered; with the box
                    // left empty, only the user's fields are shown.
                    if (!string.IsNullOrEmpty(txtLoadUserGroupName.Value))
                    {
                        if (user.IsMemberOfGroup(txtLoadUserGroupName.Value))
                        {
                            results.Controls.Add(InfoBox.Success(new P("Member of ", new Element("code", txtLoadUserGroupName.Value))));
                        }
                        else
                        {
                            results.Controls.Add(InfoBox.Warning(new P("Is not member of ", new Element("code", txtLoadUserGroupName.Value))));
                        }
                    }
                });

            }

            // Looks a group up by name, shows its fields, then lists its members under a separate
            // success or warning box.
            void TryLoadGroup()
            {
                TestCommon((log, userDirectory, results) =>
                {
                    var group = userDirectory.TryGetGroup(txtLoadGroupName.Value);
                    if (group == null)
                    {
                        results.Controls.Add(
                        InfoBox.Warning(
                            new P("Group ", new Element("code", txtLoadGroupName.Value), " not found.")
                        )
                    );
                        return;
                    }

                    results.Controls.Add(
                        InfoBox.Success(
                            new P("Group ", new Element("code", txtLoadGroupName.Value), " found: "),
                            new Ul(
                                new Li("Name: ", group.Name ?? ""),
                                new Li("DisplayName: ", group.DisplayName ?? "")
                            )
                        )
                    );

                    var members = userDirectory.GetGroupMembers(txtLoadGroupName.Value);
                    // The null-conditional handles a directory that returns no sequence: null > 0
                    // is false, so null and an empty sequence both reach the warning. Three
                    // members produce "Found 3 users".
                    if (members?.Count() > 0)
                    {
                        results.Controls.Add(
                            InfoBox.Success(
                                new P("Found ", new Element("code", members.Count()), " users: "),
                                new Ul(
                                    members.Select(u => new Li(u.DisplayName + " (" + u.Name + ")"))
                                )
                            )
                        );
                    }
                    else
                    {
                        results.Controls.Add(InfoBox.Warning("No users found in this group"));
                    }

                });

            }

            // Searches users by the entered term and lists each match as "DisplayName (Name)".
            void TrySearchUsers()
            {
                TestCommon((log, userDirectory, results) =>
                {
                    var users = userDirectory.FindUsers(txtSearchUserName.Value);
                    // Count() <= 0 can only mean zero matches. This result is not null-checked, so
                    // a null sequence would throw and show up as an error from TestCommon.
                    if (users.Count() <= 0)
                    {
                        results.Controls.Add(
                            InfoBox.Warning(
                                new P("No users found when searching ", new Element("code", txtSearchUserName.Value), ".")
                            )
                        );
                        return;
                    }

                    results.Controls.Add(
                        InfoBox.Success(
                            new P("Found ", new Element("code", users.Count()), " users: "),
                            new Ul(
                                users.Select(u => new Li(u.DisplayName + " (" + u.Name + ")"))
                            )
                        )
                    );
                });

            }

            // Searches groups by the entered term; it has the same shape as the user search, with
            // group wording.
            void TrySearchGroups()
            {
                TestCommon((log, userDirectory, results) =>
                {
                    var groups = userDirectory.FindGroups(txtSearchGroupName.Value);
                    // As with user search, an empty sequence shows a warning; a null result would
                    // throw and be reported by the error handler in TestCommon.
                    if (groups.Count() <= 0)
                    {
                        results.Controls.Add(
                            InfoBox.Warning(
                                new P("No groups found when searching ", new Element("code", txtSearchGroupName.Value), ".")
                            )
                        );
                        return;
                    }

                    results.Controls.Add(
                        InfoBox.Success(
                            new P("Found ", new Element("code", groups.Count()), " groups: "),
                            new Ul(
                                groups.Select(u => new Li(u.DisplayName + " (" + u.Name + ")"))
                            )
                        )
                    );
                });

            }

            // Shared harness for every test: it builds a fresh log per postback and always passes
            // the same divSearchResults into the test lambda.
            void TestCommon(Action<StringBuilder, UserDirectory, Div> method)
            {
                StringBuilder log = new StringBuilder();
                try
                {
                    // The directory is resolved inside the try, so a failure to parse or create it
                    // is shown as an error box, just like a failure in the test itself.
                    var userDirectory = SetLogMessageEvent(log);
                    method(log, userDirectory, divSearchResults);
                }
                catch (Exception ex)
                {
                    divSearchResults.Controls.Add(
                        InfoBox.Error(new P("Error: " + ex.Message))
                    );
                }

                // The log textarea is added after any results or error box, even when an exception
                // was caught, but only if a directory logged something.
                if (log.Length > 0)
                {
                    divSearchResults.Controls.Add(new Element("textarea", log.ToString()) { Style = "width:96%; min-height:50px; max-height: 200px;" });
                }

                // The div is shown whatever the outcome, so a warning, an error or the log always
                // becomes visible.
                divSearchResults.Visible = true;
            }

            // Returns the directory chosen in the select, with MessageLogged on that directory, or
            // on each active one, wired to append to the log.
            UserDirectory SetLogMessageEvent(StringBuilder log)
            {
                // Clearing again here means each test run works from directory data loaded after
                // this point.
                WebSecurity.ClearCache();

                // A missing or non-numeric value parses to null and falls back to 0. For example,
                // "0" selects every active directory, and "3" creates directory 3 through Factory.
                int index = AH.ParseInt(ddlUserDirectories.SelectedValue) ?? 0;
                if (index == 0)
                {
                    // The handlers go onto the active directories themselves, not the shim,
                    // because the shim forwards each call to WebSecurity and logs nothing of its
                    // own.
                    foreach (var userDirectory in WebSecurity.ActiveUserDirectories)
                    {
                        // Each entry becomes one line of the form "[Level] message".
                        userDirectory.MessageLogged += (s, e) => log.AppendLine($"[{e.Level}] {e.Message}");
                    }

                    return new MultiUserDirectoriesShim();
                }
                else
                {
                    // A new instance is created from the id, so the handler attached below belongs
                    // to this test run only.
                    var userDirectory = Factory.CreateUserDirectory(index);
                    userDirectory.MessageLogged += (s, e) => log.AppendLine($"[{e.Level}] {e.Message}");
                    return userDirectory;
                }
            }
        }
        /// <summary>
        /// Adds the page's own stylesheet, found by the path derived from this source file.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            base.IncludeClientResource(
                new StylesheetResource("/pages/administration/security/userdirectories/testuserdirectoriespage.cs.css")
            );
        }

        /// <summary>
        /// Wraps the combined active directories as one UserDirectory so the test lambdas run the
        /// same way for "All Active Directories". It holds no state and forwards every override to
        /// WebSecurity.
        /// </summary>
        [Undisclosed]
        private sealed class MultiUserDirectoriesShim : UserDirectory
        {
            /// <summary>
            /// Joins the descriptions of all active directories with ", "; a directory with no
            /// description adds an empty entry.
            /// </summary>
            public override Documentation.RichDescription GetDescription()
                => new Documentation.RichDescription(
                    new Documentation.UnprocessedText(
                        string.Join(
                            ", ",
                            WebSecurity.ActiveUserDirectories.Select(ud => ud.GetDescription()?.ToString() ?? string.Empty)
                        )
                    )
                );

            /// <summary>
            /// Returns matching users first, then matching groups, as a single sequence of
            /// principals.
            /// </summary>
            public override System.Collections.Generic.IEnumerable<Privobex.Extensibility.UserDirectories.IUserDirectoryPrincipal> FindPrincipals(string searchTerm)
                => WebSecurity.FindUsers(searchTerm).Cast<IUserDirectoryPrincipal>().Concat(WebSecurity.FindGroups(searchTerm));

            public override System.Collections.Generic.IEnumerable<Privobex.Extensibility.UserDirectories.IUserDirectoryGroup> FindGroups(string searchTerm)
                => WebSecurity.FindGroups(searchTerm);

            public override System.Collections.Generic.IEnumerable<Privobex.Extensibility.UserDirectories.IUserDirectoryUser> FindUsers(string searchTerm)
                => WebSecurity.FindUsers(searchTerm);

            public override System.Collections.Generic.IEnumerable<Privobex.Extensibility.UserDirectories.IUserDirectoryUser>? GetGroupMembers(string groupName)
                => WebSecurity.GetGroupMembers(groupName);

            /// <summary>
            /// Forwards to the two-argument WebSecurity.GetUser overload, which takes the password.
            /// </summary>
            public override IUserDirectoryUser? TryGetAndValidateUser(string userName, string password)
                => WebSecurity.GetUser(userName, password);

            public override IUserDirectoryUser? TryParseLogonUser(string logonUser)
                => WebSecurity.TryParseLogonUser(logonUser);

            /// <summary>
            /// Forwards to the one-argument GetUser overload, which takes no password.
            /// </summary>
            public override IUserDirectoryUser? TryGetUser(string userName)
                => WebSecurity.GetUser(userName);

            public override Privobex.Extensibility.UserDirectories.IUserDirectoryGroup? TryGetGroup(string groupName)
                => WebSecurity.GetGroup(groupName);
        }
    }
}
