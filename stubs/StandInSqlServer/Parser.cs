// Part of the stand-in SQL Server (see Program.cs): reads the statements of a SQL batch that this program
// sends (SELECT @@VERSION, IF [NOT] EXISTS over the login catalog, CREATE LOGIN, EXEC with arguments,
// RECONFIGURE) into actions on the SqlEngine; anything else is a syntax error, as SQL Server reports it.
using System;
using System.Collections.Generic;
using System.Text;

namespace StandInSqlServer
{
    class Parser
    {
        readonly SqlEngine engine;
        readonly Session session;
        readonly TdsWriter response;
        // kind ('i' name, 's' string, 'n' number, 'v' variable, 'p' punctuation) and text of each token
        readonly List<KeyValuePair<char, string>> tokens = new List<KeyValuePair<char, string>>();
        int pos;

        public Parser(SqlEngine engine, Session session, string sql, TdsWriter response)
        {
            this.engine = engine;
            this.session = session;
            this.response = response;
            for (int i = 0; i < sql.Length;)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c))
                    i++;
                else if (c == '\'' || (c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\'')
                {
                    StringBuilder text = new StringBuilder();
                    for (i += c == '\'' ? 1 : 2; ; i++)
                    {
                        if (i >= sql.Length)
                            throw new SqlError(105, "Unclosed quotation mark after the character string '" + text + "'.", 15);
                        if (sql[i] == '\'' && (i + 1 >= sql.Length || sql[i + 1] != '\''))
                        {
                            i++;
                            break;
                        }
                        text.Append(sql[i]);
                        if (sql[i] == '\'')
                            i++;
                    }
                    tokens.Add(new KeyValuePair<char, string>('s', text.ToString()));
                }
                else if (c == '[')
                {
                    // The first ']' ends a bracketed name here, so a doubled ']]' is not read as
                    // one ']' the way SQL Server reads it.
                    int end = sql.IndexOf(']', i);
                    if (end < 0)
                        throw new SqlError(105, "Unclosed quotation mark after the character string '" + sql.Substring(i + 1) + "'.", 15);
                    tokens.Add(new KeyValuePair<char, string>('i', sql.Substring(i + 1, end - i - 1)));
                    i = end + 1;
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#')
                {
                    int start = i;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || "_@#$".IndexOf(sql[i]) >= 0))
                        i++;
                    tokens.Add(new KeyValuePair<char, string>(c == '@' ? 'v' : char.IsDigit(c) ? 'n' : 'i', sql.Substring(start, i - start)));
                }
                else
                    tokens.Add(new KeyValuePair<char, string>('p', sql[i++].ToString()));
            }
        }

        public List<Action> ParseBatch()
        {
            List<Action> statements = new List<Action>();
            while (pos < tokens.Count)
                if (!Accept('p', ";"))
                    statements.Add(Statement(statements.Count == 0));
            return statements;
        }

        Action Statement(bool first)
        {
            if (Accept('i', "SELECT"))
            {
                Expect('v', "@@VERSION");
                return () => response.Scalar(engine.Version);
            }
            if (Accept('i', "IF"))
            {
                bool not = Accept('i', "NOT");
                Expect('i', "EXISTS");
                Expect('p', "(");
                Expect('i', "SELECT");
                Expect('p', "*");
                Expect('i', "FROM");
                string table = Name();
                Expect('i', "WHERE");
                string column = Name();
                Expect('p', "=");
                string value = Literal();
                Expect('p', ")");
                // Only one plain statement follows the condition here: no ELSE and no BEGIN ...
                // END block is read, though SQL Server accepts both.
                Action then = Statement(false);
                return () =>
                {
                    if (engine.LoginExists(table, column, value) != not)
                        then();
                };
            }
            if (Accept('i', "CREATE"))
            {
                Expect('i', "LOGIN");
                string name = Name();
                Expect('i', "WITH");
                Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                do
                {
                    string option = Name();
                    Expect('p', "=");
                    options[option] = Peek('i') ? Name() : Literal();
                } while (Accept('p', ","));
                if (!options.ContainsKey("PASSWORD"))
                    throw Syntax();
                return () => engine.CreateLogin(session, name, options);
            }
            if (Accept('i', "RECONFIGURE"))
                return () => engine.Reconfigure(session);
            if (Accept('i', "EXEC") || Accept('i', "EXECUTE") || first && Peek('i'))
            {
                string procedure = Name();
                List<KeyValuePair<string, string>> args = new List<KeyValuePair<string, string>>();
                if (Peek('s') || Peek('n') || Peek('v'))
                {
                    do
                    {
                        string parameter = "";
                        if (Peek('v'))
                        {
                            parameter = tokens[pos++].Value;
                            Expect('p', "=");
                        }
                        args.Add(new KeyValuePair<string, string>(parameter, Literal()));
                    } while (Accept('p', ","));
                }
                return () => engine.Call(session, procedure, args);
            }
            throw Syntax();
        }

        string Name()
        {
            if (!Peek('i'))
                throw Syntax();
            string name = tokens[pos++].Value;
            while (Accept('p', "."))
                name += "." + (Peek('i') ? tokens[pos++].Value : "");
            return name;
        }

        string Literal()
        {
            if (!Peek('s') && !Peek('n'))
                throw Syntax();
            return tokens[pos++].Value;
        }

        bool Peek(char kind)
        {
            return pos < tokens.Count && tokens[pos].Key == kind;
        }

        bool Accept(char kind, string text)
        {
            if (!Peek(kind) || !tokens[pos].Value.Equals(text, StringComparison.OrdinalIgnoreCase))
                return false;
            pos++;
            return true;
        }

        void Expect(char kind, string text)
        {
            if (!Accept(kind, text))
                throw Syntax();
        }

        SqlError Syntax()
        {
            return new SqlError(102, "Incorrect syntax near '" + tokens[Math.Min(pos, tokens.Count - 1)].Value + "'.", 15);
        }
    }
}
