using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

namespace Chestnut
{
    public class Program
    {
        static void Main(string[] args)
        {
            Console.Title = "Chestnut";
            Console.CursorVisible = false;
            Console.WriteLine("Chestnut - application to be used with Woodpecker to generate a SQL query list for sprite locations");

            StreamWriter sw_sql = null;
            try
            {
                // get the directory of the executable
                string s_root = System.IO.Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);

                // create sql file, write the header
                string s_sqlfile = System.IO.Path.Combine(s_root, "Chestnut sprite index at " + DateTime.Now.Ticks.ToString() + ".sql");
                sw_sql = new StreamWriter(s_sqlfile);
                sw_sql.WriteLine("-- This file contains SQL queries for databases of the Woodpecker Habbo Hotel emulator written by Almemex");
                sw_sql.WriteLine("-- This file is created with Chestnut, written by Almemex as well");
                sw_sql.WriteLine("-- Copyright 2008");
                sw_sql.WriteLine("");

                Console.WriteLine("Output location for the .sql file will be " + s_sqlfile);
                Console.WriteLine("Hit a key to continue...");
                Console.ReadKey();
                Console.WriteLine();

                // initiate the integer for the counter, used at the end to show the user the amount of items we found!
                int i_counter = 0;

                DirectoryInfo di = new DirectoryInfo(s_root);

                // foreach folder inside our root
                foreach (DirectoryInfo di_folder in di.GetDirectories())
                {
                    // container for the number of the folder
                    int i_number = 0;

                    // try to parse it as integer, if fails, next folder!
                    if (int.TryParse(di_folder.Name, out i_number))
                    {
                        // create collection for saving the sprites we already found in this particular directory
                        List<string> s_sprites = new List<string>();

                        // we made it to here! lets output some info.
                        Console.WriteLine("Opened directory " + i_number + ".");

                        // foreach file in this folder..
                        foreach (FileInfo fi_file in di_folder.GetFiles())
                        {
                            // is a cast file and has the search prefix in its name?
                            if (fi_file.Extension == ".cct" && fi_file.Name.Contains("hh_furni_xx"))
                            {
                                // strip away the unnessecary and get the sprite
                                string s_sprite = fi_file.Name;
                                // Drop the four characters of the ".cct" extension, so
                                // "hh_furni_xx_chair.cct" becomes "hh_furni_xx_chair" and then
                                // "chair".
                                s_sprite = s_sprite.Substring(0, s_sprite.Length - 4);
                                // The "_s_" form has to be replaced first; the shorter prefix
                                // would otherwise leave "s_" in front of the sprite.
                                s_sprite = s_sprite.Replace("hh_furni_xx_s_", "");
                                s_sprite = s_sprite.Replace("hh_furni_xx_", "");

                                // if we havent already found an update query for this sprite
                                if (!s_sprites.Contains(s_sprite))
                                {
                                    // ok, write it to the file and enlist it in the collections of sprites found.
                                    sw_sql.WriteLine("-- Sprite: " + s_sprite); // write comment of the sprite itself
                                    // Double any single quote so a sprite name cannot end the SQL
                                    // string literal early.
                                    string s_sqlsprite = s_sprite.Replace("'", "''");
                                    // LIMIT 1 is MySQL syntax, so the script only runs as is on a
                                    // database that accepts it.
                                    sw_sql.WriteLine("UPDATE items_definitions SET cast_directory = '" + i_number + "' WHERE sprite = '" + s_sqlsprite + "' LIMIT 1;");
                                    sw_sql.WriteLine(""); // write new line for the next one

                                    // The list is made new for each folder, so a sprite is skipped
                                    // only within one folder; one found in several folders gets an
                                    // update for each, and the last one written wins.
                                    s_sprites.Add(s_sprite);

                                    // This counts written queries, not distinct sprites across all
                                    // folders.
                                    i_counter++;
                                } 
                            }
                        }
                        
                        // done!
                        Console.WriteLine("Closed directory " + i_number + ".");
                    }
                }

                // finish the .sql file and close the stream
                sw_sql.Flush();
                sw_sql.Close();
                sw_sql.Dispose();

                // done, show the user what we did!
                Console.WriteLine("");
                Console.WriteLine("Process completed, query file contains directories for " + i_counter + " items.");
                Console.WriteLine("Thanks for using Chestnut, enjoy your Woodpecker.");

            }
            catch (Exception e) // error, this should never happen.
            {
                // Only the stack trace is printed, not the message; the writer is closed on this
                // path too, so the queries written so far are kept.
                Console.WriteLine("Unhandled error occurred, stack trace: " + e.StackTrace);
                if (sw_sql != null)
                {
                    sw_sql.Close();
                }
            }
            
            // ensure a pause at the end
            finally
            {
                // Keeps the window open when the tool is started by double click.
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
            }
        }
    }
}
