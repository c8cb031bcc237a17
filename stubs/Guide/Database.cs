// Stand-in for Media Center's guide database classes (Microsoft.Ehome.Epg.Database): a thin hand-on
// to Mono.Data.Sqlite over the guide file that the host names in the registry.
using System.Data;
using Mono.Data.Sqlite;

namespace Microsoft.Ehome.Epg.Database
{
    public class SqlLiteConnection
    {
        internal SqliteConnection Connection;

        public void Init(string path, bool readOnly)
        {
            Connection = new SqliteConnection("Data Source=" + path + ";Version=3;Read Only=" + readOnly);
        }

        public void Open()
        {
            Connection.Open();
        }

        public SqlLiteCommand CreateCommand()
        {
            return new SqlLiteCommand(Connection.CreateCommand());
        }

        public void Close()
        {
            Connection.Close();
        }
    }

    public class SqlLiteCommand
    {
        internal SqliteCommand Command;

        internal SqlLiteCommand(SqliteCommand command)
        {
            Command = command;
        }

        public string CommandText
        {
            get { return Command.CommandText; }
            set { Command.CommandText = value; }
        }

        public CommandType CommandType
        {
            get { return Command.CommandType; }
            set { Command.CommandType = value; }
        }
    }

    public class SqlLiteDataAdapter
    {
        public SqlLiteCommand SelectCommand;

        public int Fill(DataSet dataSet)
        {
            return new SqliteDataAdapter(SelectCommand.Command).Fill(dataSet);
        }
    }
}
